namespace wclIrDA
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    using wclCommon;
    using wclCommon.Api;
    using Win = wclCommon.Api.Win;
    using wclCommunication;
    using wclIrDA.Api;
    using wclSync;

    /// <summary>
    /// wclIrDAReceiver class.
    /// </summary>
    public class wclIrDAReceiver
    {
        private const Byte WCL_MSG_ID_IRDA_BASE = 0;
        private const Byte WCL_MSG_ID_IRDA_DEVICES_FOUND = wclIrDAReceiver.WCL_MSG_ID_IRDA_BASE + 1;
        private Boolean FAvailable;
        private Object FCS;
        private Int32 FError;
        private wclManualResetEvent FInitEvent;
        private wclMessageProcessingMethod FMessageProcessing;
        private wclMessageReceiver FReceiver;
        private Boolean FSubscribed;
        private wclManualResetEvent FTerminateEvent;
        private System.Threading.Thread FThread;
        /// <summary>
        /// Maps the IrDA character set byte: 0 is ASCII, 1 to 9 are ISO 8859-1 to 8859-9, and any
        /// other value is treated as Unicode.
        /// </summary>
        private static wclIrDACharSet wclIrDAConvertCharSet(Byte CharSet)
        {
            switch(CharSet)
            {
                case IrDA.LmCharSetASCII:
                    {
                        return wclIrDACharSet.csAscii;
                    }
                case IrDA.LmCharSetISO_8859_1:
                    {
                        return wclIrDACharSet.csIso8859_1;
                    }
                case IrDA.LmCharSetISO_8859_2:
                    {
                        return wclIrDACharSet.csIso8859_2;
                    }
                case IrDA.LmCharSetISO_8859_3:
                    {
                        return wclIrDACharSet.csIso8859_3;
                    }
                case IrDA.LmCharSetISO_8859_4:
                    {
                        return wclIrDACharSet.csIso8859_4;
                    }
                case IrDA.LmCharSetISO_8859_5:
                    {
                        return wclIrDACharSet.csIso8859_5;
                    }
                case IrDA.LmCharSetISO_8859_6:
                    {
                        return wclIrDACharSet.csIso8859_6;
                    }
                case IrDA.LmCharSetISO_8859_7:
                    {
                        return wclIrDACharSet.csIso8859_7;
                    }

                case IrDA.LmCharSetISO_8859_8:
                    {
                        return wclIrDACharSet.csIso8859_8;
                    }
                case IrDA.LmCharSetISO_8859_9:
                    {
                        return wclIrDACharSet.csIso8859_9;
                    }
                default:
                    {
                        return wclIrDACharSet.csUnicode;
                    }
            }
        }
        /// <summary>
        /// Bits 0 to 6 of Hint1 map one-to-one to hints; bit 7 is an extension flag, and Hint2 is
        /// read only when it is set. Example: Hint1 = 0x84, Hint2 = 0x20 gives ihComputer | ihObex,
        /// but Hint1 = 0x04 with the same Hint2 gives only ihComputer.
        /// </summary>
        private static wclIrDAHint wclIrDAConvertHints(Byte Hint1, Byte Hint2)
        {
            wclIrDAHint res = 0;

            if ((Hint1 & IrDA.LM_HB1_PnP) != 0)
                res |= wclIrDAHint.ihPnp;
            if ((Hint1 & IrDA.LM_HB1_PDA_Palmtop) != 0)
                res |= wclIrDAHint.ihPda;
            if ((Hint1 & IrDA.LM_HB1_Computer) != 0)
                res |= wclIrDAHint.ihComputer;
            if ((Hint1 & IrDA.LM_HB1_Printer) != 0)
                res |= wclIrDAHint.ihPrinter;
            if ((Hint1 & IrDA.LM_HB1_Modem) != 0)
                res |= wclIrDAHint.ihModem;
            if ((Hint1 & IrDA.LM_HB1_Fax) != 0)
                res |= wclIrDAHint.ihFax;
            if ((Hint1 & IrDA.LM_HB1_LANAccess) != 0)
                res |= wclIrDAHint.ihLan;
            if ((Hint1 & IrDA.LM_HB_Extension) != 0)
            {
                if ((Hint2 & IrDA.LM_HB2_Telephony) != 0)
                    res |= wclIrDAHint.ihTelephony;
                if ((Hint2 & IrDA.LM_HB2_FileServer) != 0)
                    res |= wclIrDAHint.ihFileServer;
                if ((Hint2 & IrDA.LM_HB2_COMM) != 0)
                    res |= wclIrDAHint.ihComm;
                if ((Hint2 & IrDA.LM_HB2_Message) != 0)
                    res |= wclIrDAHint.ihMessage;
                if ((Hint2 & IrDA.LM_HB2_HTTP) != 0)
                    res |= wclIrDAHint.ihHttp;
                if ((Hint2 & IrDA.LM_HB2_OBEX) != 0)
                    res |= wclIrDAHint.ihObex;
            }

            return res;
        }
        /// <summary>
        /// Worker for lazy discovery: it reports its setup result through FError and FInitEvent,
        /// then loops until FTerminateEvent is set.
        /// </summary>
        private void LazyDiscoveringThreadProc()
        {
            Win.Socket.WSADATA wsd = new Win.Socket.WSADATA();
            IntPtr Socket;
            UInt32 bytesRead;
            UInt32 cbDevList;
            Int32 res;
            UInt32 i;
            Boolean TerminateThread;
            Win.Io.OVERLAPPED Overlapped = new Win.Io.OVERLAPPED();
            IrDA.DEVICELIST DevList;
            IntPtr pDevList;
            IntPtr pOverlapped;
            wclWaitableSyncObject[] Objs;
            wclIrDADevice Device;
            wclManualResetEvent Event;
            wclIrDADevicesFoundMessage Message;

            // Each thread or call that uses sockets starts and cleans up Winsock itself, so
            // startup and cleanup always come in matching pairs within one method.
            this.FError = IrDA.IrDADecodeWSAError(Win.Socket.WSAStartup(0x0101, ref wsd));
            if (this.FError != 0)
            {
                this.FInitEvent.SetEvent();

                return;
            }

            Event = wclManualResetEvent.Create();
            if (Event == null)
            {
                // Failure to create the wait event is reported with the same code
                // StartLazyDiscovering uses for failed event creation.
                this.FError = wclIrDAErrors.WCL_E_IRDA_UNABLE_CREATE_DISCOVERING_SYNC;

                this.FInitEvent.SetEvent();
            }
            else
            {
                Overlapped.hEvent = Event.Handle;

                pOverlapped = wclHelpers.AllocHGlobal(Marshal.SizeOf(typeof(Win.Io.OVERLAPPED)));
                if (pOverlapped == IntPtr.Zero)
                {
                    this.FError = Errors.WCL_E_OUT_OF_MEMORY;

                    this.FInitEvent.SetEvent();
                }
                else
                {
                    // The OVERLAPPED is copied to unmanaged memory because the system writes into
                    // it after WSAIoctl returns, so it must not move while a request is pending.
                    Marshal.StructureToPtr(Overlapped, pOverlapped, false);

                    Socket = Win.Socket.WSASocket(IrDA.AF_IRDA, IrDA.IRDA_PROTO_SOCK_STREAM, 0, IntPtr.Zero, 0, 1);
                    if (Socket == Win.Socket.INVALID_SOCKET)
                    {
                        this.FError = IrDA.IrDADecodeWSAError(Marshal.GetLastWin32Error());

                        this.FInitEvent.SetEvent();
                    }
                    else
                    {
                        cbDevList = (UInt32)Marshal.SizeOf(typeof(IrDA.DEVICELIST));
                        pDevList = wclHelpers.AllocHGlobal((Int32)cbDevList);
                        if (pDevList == IntPtr.Zero)
                        {
                            this.FError = Errors.WCL_E_OUT_OF_MEMORY;

                            this.FInitEvent.SetEvent();
                        }
                        else
                        {
                            // Init is signalled only after every resource is ready; every earlier
                            // failure path also signals it with FError set, so
                            // StartLazyDiscovering never waits forever.
                            this.FInitEvent.SetEvent();

                            TerminateThread = false;
                            Objs = new wclWaitableSyncObject[] { this.FTerminateEvent, Event };
                            while (!TerminateThread)
                            {
                                bytesRead = 0;
                                // Overlapped discovery request into the same buffer each pass; if
                                // it completes at once or is pending, the event is what wakes the
                                // wait below.
                                res = Win.Socket.WSAIoctl(Socket, IrDA.SIO_LAZY_DISCOVERY, IntPtr.Zero, 0, pDevList, cbDevList, ref bytesRead, pOverlapped, null);
                                Int32 err = Marshal.GetLastWin32Error();
                                // Treated as pending when the call succeeded or failed with
                                // WSA_IO_PENDING; any other failure falls back to a 100 ms poll
                                // so the loop keeps checking the terminate event instead of
                                // blocking forever.
                                Boolean pending = (res != -1 || (res == -1 && err == Win.Socket.WSA_IO_PENDING));

                                UInt32 timeout = 100;
                                if (pending)
                                    timeout = UInt32.MaxValue;

                                // Index 0 is the terminate event, index 1 the discovery event; the
                                // order in Objs decides which result means stop.
                                UInt32 w = wclWaitableSyncObject.WaitAny(Objs, timeout);

                                // Stopping takes priority: a terminate signal ends the loop even
                                // if a device list also arrived.
                                TerminateThread = (w == 0);

                                // The buffer is read on every wake, including timeouts, but
                                // devices are only reported when the discovery event fired.
                                DevList = (IrDA.DEVICELIST)Marshal.PtrToStructure(pDevList, typeof(IrDA.DEVICELIST));
                                if ((w == 1) && DevList.numDevice != 0)
                                {
                                    // Each found device is posted as its own message, so a list of
                                    // three devices produces three OnDevicesFound calls on the
                                    // receiver's side.
                                    for (i = 0; i < DevList.numDevice; ++i)
                                    {
                                        Device = new wclIrDADevice();

                                        Device.Address = BitConverter.ToUInt32(DevList.Device[i].irdaDeviceID, 0);
                                        Device.CharSet = wclIrDAReceiver.wclIrDAConvertCharSet(DevList.Device[i].irdaCharSet);
                                        Device.Hints = wclIrDAReceiver.wclIrDAConvertHints(DevList.Device[i].irdaDeviceHints1, DevList.Device[i].irdaDeviceHints2);
                                        // Names are decoded as UTF-16 only for the Unicode
                                        // character set; every ISO 8859 set is decoded as ASCII.
                                        if (Device.CharSet == wclIrDACharSet.csUnicode)
                                            Device.Name = System.Text.Encoding.Unicode.GetString(DevList.Device[i].irdaDeviceName);
                                        else
                                            Device.Name = System.Text.Encoding.ASCII.GetString(DevList.Device[i].irdaDeviceName);
                                        Device.Name = Device.Name.TrimEnd('\0');

                                        Message = new wclIrDADevicesFoundMessage(Device);
                                        // Posting hands the device to the message receiver so
                                        // OnDevicesFound runs through the chosen message
                                        // processing method rather than on this worker thread.
                                        this.FReceiver.Post(Message, false);
                                        Message.Release();
                                    }
                                }
                            }

                            // Cleanup runs in the reverse order of setup; each block frees only
                            // what its own branch acquired. The terminate event is freed here, as
                            // a stop from an OnDevicesFound handler on this thread returns before
                            // the loop's last wait on it.
                            Objs[0].Dispose();
                            Marshal.FreeHGlobal(pDevList);
                        }

                        Win.Socket.closesocket(Socket);
                    }

                    Marshal.FreeHGlobal(pOverlapped);
                }

                Event.Dispose();
            }

            Win.Socket.WSACleanup();
        }
        /// <summary>
        /// This method is called when a message is received.
        /// </summary>
        /// <param name="Message">A received message.</param>
        protected virtual void MessageReceived(wclMessage Message)
        {
            wclMessageCategory Category;
            wclHardwareChangeMessage HC;
            wclIrDADevicesFoundMessage DF;
            Boolean A;

            Category = Message.Category;

            switch(Category)
            {
                case wclMessageCategory.IrDA:
                    {
                        // Found-device messages that arrive after discovery stopped are dropped,
                        // because Discovering is checked at delivery time.
                        if (Message.Id == wclIrDAReceiver.WCL_MSG_ID_IRDA_DEVICES_FOUND)
                        {
                            if (this.Discovering)
                            {
                                DF = (wclIrDADevicesFoundMessage)Message;
                                this.DoDevicesFound(DF.Device);
                            }
                        }
                    }
                    break;
                case wclMessageCategory.Hardware:
                    {
                        if (Message.Id == 1)
                        {
                            // Hardware changes are ignored unless subscribed, even when the
                            // receiver is open only for discovery.
                            if (this.FSubscribed)
                            {
                                HC = (wclHardwareChangeMessage)Message;

                                if (HC.DeviceClass == IrDA.IRDA_GUID)
                                {
                                    A = IrDA.IsIrDAAvailable();
                                    // OnChange fires only when availability actually flips, so
                                    // repeated hardware notifications for the IrDA class raise no
                                    // duplicate events.
                                    if (A != this.FAvailable)
                                    {
                                        this.FAvailable = A;

                                        this.DoChange();
                                    }
                                }
                            }
                        }
                    }
                    break;
            }
        }
        /// <summary>
        /// This method raises the OnChange event.
        /// </summary>
        protected virtual void DoChange()
        {
            if (this.OnChange != null)
                this.OnChange(this, EventArgs.Empty);
        }
        /// <summary>
        /// This method raises the OnDevicesFound event.
        /// </summary>
        /// <param name="Device">An information about IrDA device.</param>
        protected virtual void DoDevicesFound(wclIrDADevice Device)
        {
            if (this.OnDevicesFound != null)
                this.OnDevicesFound(this, Device);
        }
        /// <summary>
        /// Class's constructor.
        /// </summary>
        public wclIrDAReceiver()
            : base()
        {
            this.FAvailable = false;
            this.FInitEvent = null;
            // Subscription and discovery share the single FReceiver; it is opened by whichever
            // starts first and closed only when neither is active.
            this.FMessageProcessing = wclMessageProcessingMethod.Messages;
            this.FTerminateEvent = null;
            this.FThread = null;
            this.FSubscribed = false;

            this.FCS = new Object();
            this.FReceiver = new wclMessageReceiver();
            this.FReceiver.OnMessage += new wclMessageEvent(this.MessageReceived);

            this.OnChange = null;
            this.OnDevicesFound = null;
        }
        /// <summary>
        /// Class's destructor.
        /// </summary>
        ~wclIrDAReceiver()
        {
            // The finalizer stops discovery before unsubscribing so the receiver is closed only
            // once, after both users have released it.
            this.StopLazyDiscovering();

            this.Unsubscribe();

            this.FReceiver = null;
            this.FCS = null;
        }
        /// <summary>
        /// This method discovers an IrDA devices in a zone.
        /// </summary>
        /// <param name="Devices">An information about found IrDA devices.</param>
        /// <returns>Zero if discovering is successfull, otherwise a WCL IrDA error code.</returns>
        public int Discover(out wclIrDADevice[] Devices)
        {
            wclIrDADevice[] Devs = null;
            IntPtr Socket;
            IntPtr pDevList;
            IrDA.DEVICELIST DevList = new IrDA.DEVICELIST();
            Win.Socket.WSADATA wsd = new Win.Socket.WSADATA();
            Int32 DevListSize;
            Int32 res;
            UInt32 i;

            Devices = null;

            res = IrDA.IrDADecodeWSAError(Win.Socket.WSAStartup(0x0101, ref wsd));
            if (res != 0)
                return res;

            Socket = Win.Socket.socket(IrDA.AF_IRDA, IrDA.IRDA_PROTO_SOCK_STREAM, 0);
            if (Socket == Win.Socket.INVALID_SOCKET)
            {
                res = IrDA.IrDADecodeWSAError(Marshal.GetLastWin32Error());

                Win.Socket.WSACleanup();

                return res;
            }

            // A fixed array of 50 entries is set before marshalling, so the unmanaged buffer size
            // matches DEVICELIST's declared size.
            DevList.Device = new IrDA.IRDA_DEVICE_INFO[IrDA.WCL_IRDA_DEVICE_LIST_LEN];
            DevListSize = Marshal.SizeOf(typeof(IrDA.DEVICELIST));
            pDevList = wclHelpers.AllocHGlobal(DevListSize);
            if (pDevList == IntPtr.Zero)
            {
                Win.Socket.closesocket(Socket);

                Win.Socket.WSACleanup();

                return Errors.WCL_E_OUT_OF_MEMORY;
            }

            Marshal.StructureToPtr(DevList, pDevList, false);

            // IRLMP_ENUMDEVICES fills pDevList in place; DevListSize is passed by reference and may
            // be updated by the call.
            res = Win.Socket.getsockopt(Socket, IrDA.SOL_IRLMP, IrDA.IRLMP_ENUMDEVICES, pDevList, ref DevListSize);
            if (res == -1)
            {
                res = IrDA.IrDADecodeWSAError(Marshal.GetLastWin32Error());

                Win.Socket.closesocket(Socket);

                Marshal.FreeHGlobal(pDevList);

                Win.Socket.WSACleanup();
            }
            else
            {
                DevList = (IrDA.DEVICELIST)Marshal.PtrToStructure(pDevList, typeof(IrDA.DEVICELIST));

                Marshal.FreeHGlobal(pDevList);

                // When no device is in range the call still succeeds and Devices stays null
                // instead of becoming an empty array.
                if (DevList.numDevice != 0)
                {
                    Devs = new wclIrDADevice[DevList.numDevice];
                    for (i = 0; i < DevList.numDevice; ++i)
                    {
                        Devs[i] = new wclIrDADevice();

                        Devs[i].Address = BitConverter.ToUInt32(DevList.Device[i].irdaDeviceID, 0);
                        Devs[i].CharSet = wclIrDAReceiver.wclIrDAConvertCharSet(DevList.Device[i].irdaCharSet);
                        Devs[i].Hints = wclIrDAReceiver.wclIrDAConvertHints(DevList.Device[i].irdaDeviceHints1, DevList.Device[i].irdaDeviceHints2);
                        if (Devs[i].CharSet == wclIrDACharSet.csUnicode)
                            Devs[i].Name = System.Text.Encoding.Unicode.GetString(DevList.Device[i].irdaDeviceName);
                        else
                            Devs[i].Name = System.Text.Encoding.ASCII.GetString(DevList.Device[i].irdaDeviceName);
                        Devs[i].Name = Devs[i].Name.TrimEnd('\0');
                    }
                }

                Win.Socket.closesocket(Socket);

                Win.Socket.WSACleanup();

                // The result is forced to zero because res still holds getsockopt's return value.
                res = 0;

                Devices = Devs;
            }

            return res;
        }
        /// <summary>
        /// This method starts an asynchronous IrDA devices in a zone discovery.
        /// </summary>
        /// <returns>Zero if operation is successfull, otherwise a WCL IrDA error code.</returns>
        public int StartLazyDiscovering()
        {
            Int32 res;

            // Rejects a second start; Discovering is true while FInitEvent exists, so the check
            // must happen before FInitEvent is created below.
            if (this.Discovering)
                return wclIrDAErrors.WCL_E_IRDA_DISCOVERING_ACTIVE;

            res = 0;

            lock (this.FCS)
            {
                // Opens the receiver only if Subscribe has not already opened it.
                if (!this.FSubscribed)
                    res = this.FReceiver.Open(this.FMessageProcessing);

                if (res == 0)
                {
                    this.FInitEvent = wclManualResetEvent.Create();
                    if (this.FInitEvent == null)
                        res = wclIrDAErrors.WCL_E_IRDA_UNABLE_CREATE_DISCOVERING_SYNC;
                    else
                    {
                        this.FTerminateEvent = wclManualResetEvent.Create();
                        if (this.FTerminateEvent == null)
                            res = wclIrDAErrors.WCL_E_IRDA_UNABLE_CREATE_DISCOVERING_SYNC;
                        else
                        {
                            this.FError = 0;
                            this.FThread = wclThreads.CreateThread(this.LazyDiscoveringThreadProc);
                            if (this.FThread == null)
                                res = wclIrDAErrors.WCL_E_IRDA_UNABLE_CREATE_DISCOVERING_THREAD;
                            else
                            {
                                // Blocks until the worker finishes setup, so FError below holds
                                // its real setup result.
                                this.FInitEvent.WaitOne();

                                res = this.FError;
                                // On a setup error the worker has already returned, so the thread
                                // reference is dropped without being closed.
                                if (res != 0)
                                    this.FThread = null;
                            }

                            // Rollback in reverse order: the terminate event, then the init event,
                            // then the receiver if this call opened it; this leaves Discovering
                            // false after any failure.
                            if (res != 0)
                            {
                                this.FTerminateEvent.Dispose();
                                this.FTerminateEvent = null;
                            }
                        }

                        if (res != 0)
                        {
                            this.FInitEvent.Dispose();
                            this.FInitEvent = null;
                        }
                    }

                    if (res != 0 && !this.FSubscribed)
                        this.FReceiver.Close();
                }
            }

            return res;
        }
        /// <summary>
        /// This method stops an asynchronous IrDA devices in a zone discovery.
        /// </summary>
        /// <returns>Zero if operation is successfull, otherwise a WCL IrDA error code.</returns>
        public int StopLazyDiscovering()
        {
            if (!this.Discovering)
                return wclIrDAErrors.WCL_E_IRDA_DISCOVERING_NOT_ACTIVE;

            lock (this.FCS)
            {
                // The worker must see the terminate signal before CloseThread, which is expected
                // to wait for it to exit.
                this.FTerminateEvent.SetEvent();

                wclThreads.CloseThread(ref this.FThread);

                // Disposing FInitEvent is what makes Discovering false, so it is done only after
                // the thread has stopped, or, from its own OnDevicesFound handler, been told to.
                this.FInitEvent.Dispose();
                this.FInitEvent = null;

                // The discovery thread frees the terminate event once it has seen it.
                this.FTerminateEvent = null;

                // The receiver stays open while a subscription still needs it.
                if (!this.FSubscribed)
                    this.FReceiver.Close();
            }

            return 0;
        }
        /// <summary>
        /// This method queries IrDA device's attributes.
        /// </summary>
        /// <param name="Address">IrDA device's 32-bit address.</param>
        /// <param name="ClassName">A class name string.</param>
        /// <param name="AttributeName">An attribute name.</param>
        /// <param name="Attribute">An attribute information.</param>
        /// <returns>Zero if operation is successfull, otherwise a WCL IrDA error code.</returns>
        public int QueryAttribute(UInt32 Address, String ClassName, String AttributeName, out wclIrDAAttribute Attribute)
        {
            IntPtr Socket;
            IntPtr pIasQuery;
            IrDA.IAS_QUERY IasQuery = new IrDA.IAS_QUERY();
            UInt32 i;
            Int32 QuerySize;
            Int32 res;
            Int32 subres;
            Win.Socket.WSADATA wsd = new Win.Socket.WSADATA();

            // Attribute is an out parameter, so it gets defaults first; every early return leaves
            // this integer-zero, ASCII result.
            Attribute.ValueType = wclIrDAAttributeType.atInteger;
            Attribute.IntegerValue = 0;
            Attribute.SequenceValue = null;
            Attribute.StringValue = "";
            Attribute.CharSet = wclIrDACharSet.csAscii;

            res = IrDA.IrDADecodeWSAError(Win.Socket.WSAStartup(0x0101, ref wsd));
            if (res == 0)
            {
                Socket = Win.Socket.socket(IrDA.AF_IRDA, IrDA.IRDA_PROTO_SOCK_STREAM, 0);
                if (Socket == Win.Socket.INVALID_SOCKET)
                {
                    res = IrDA.IrDADecodeWSAError(Marshal.GetLastWin32Error());

                    Win.Socket.WSACleanup();

                    return res;
                }

                QuerySize = Marshal.SizeOf(typeof(IrDA.IAS_QUERY));
                // The 32-bit address becomes the four device ID bytes, matching how Discover
                // builds Address with BitConverter.ToUInt32.
                IasQuery.irdaDeviceID = BitConverter.GetBytes(Address);
                IasQuery.irdaClassName = ClassName;
                IasQuery.irdaAttribName = AttributeName;
                pIasQuery = wclHelpers.AllocHGlobal(QuerySize);
                if (pIasQuery == IntPtr.Zero)
                {
                    Win.Socket.closesocket(Socket);

                    Win.Socket.WSACleanup();

                    return Errors.WCL_E_OUT_OF_MEMORY;
                }

                Marshal.StructureToPtr(IasQuery, pIasQuery, false);

                // IRLMP_IAS_QUERY runs an IAS query; the same buffer carries the request in and the
                // answer out.
                res = Win.Socket.getsockopt(Socket, IrDA.SOL_IRLMP, IrDA.IRLMP_IAS_QUERY, pIasQuery, ref QuerySize);
                if (res == -1)
                {
                    res = IrDA.IrDADecodeWSAError(Marshal.GetLastWin32Error());

                    Win.Socket.closesocket(Socket);

                    Win.Socket.WSACleanup();

                    Marshal.FreeHGlobal(pIasQuery);

                    return res;
                }

                IasQuery = (IrDA.IAS_QUERY)Marshal.PtrToStructure(pIasQuery, typeof(IrDA.IAS_QUERY));

                // IAS_ATTRIB_NO_CLASS and IAS_ATTRIB_NO_ATTRIB map to separate error codes; any
                // other type counts as success, and an unknown type keeps the defaults.
                if (IasQuery.irdaAttribType == IrDA.IAS_ATTRIB_NO_CLASS)
                    subres = wclIrDAErrors.WCL_E_IRDA_ATTRIBUTE_CLASS_NOT_FOUND;
                else if (IasQuery.irdaAttribType == IrDA.IAS_ATTRIB_NO_ATTRIB)
                    subres = wclIrDAErrors.WCL_E_IRDA_ATTRIBUTE_NOT_FOUND;
                else
                    subres = 0;

                if(subres == 0)
                {
                    switch(IasQuery.irdaAttribType)
                    {
                        case IrDA.IAS_ATTRIB_INT:
                            {
                                Attribute.ValueType = wclIrDAAttributeType.atInteger;
                                // For integer attributes the value comes back in the Len field.
                                Attribute.IntegerValue = (Int32)IasQuery.Len;
                            }
                            break;
                        case IrDA.IAS_ATTRIB_OCTETSEQ:
                            {
                                Attribute.ValueType = wclIrDAAttributeType.atSequence;
                                if (IasQuery.Len > 0)
                                {
                                    Attribute.SequenceValue = new Byte[IasQuery.Len];
                                    for (i = 0; i < IasQuery.Len; ++i)
                                        Attribute.SequenceValue[i] = IasQuery.OctetSeq[i];
                                }
                            }
                            break;
                        case IrDA.IAS_ATTRIB_STR:
                            {
                                Attribute.ValueType = wclIrDAAttributeType.atString;
                                // For strings the first octet is the character set and the text
                                // starts at offset 4, with Len as its byte count.
                                Attribute.CharSet = wclIrDAReceiver.wclIrDAConvertCharSet(IasQuery.OctetSeq[0]);
                                if (Attribute.CharSet == wclIrDACharSet.csUnicode)
                                    Attribute.StringValue = System.Text.Encoding.Unicode.GetString(IasQuery.OctetSeq, 4, (Int32)IasQuery.Len);
                                else
                                    Attribute.StringValue = System.Text.Encoding.ASCII.GetString(IasQuery.OctetSeq, 4, (Int32)IasQuery.Len);
                            }
                            break;
                    }
                }

                Win.Socket.closesocket(Socket);

                Marshal.FreeHGlobal(pIasQuery);

                Win.Socket.WSACleanup();

                res = subres;
            }

            return res;
        }
        /// <summary>
        /// This method subscribes the receiver to Hardware change notification.
        /// </summary>
        /// <returns>Zero if subscription is successfull, otherwise a WCL IrDA error code.</returns>
        public int Subscribe()
        {
            Int32 res;

            if (this.FSubscribed)
                return wclIrDAErrors.WCL_E_IRDA_ALREADY_SUBSCRIBED;

            res = 0;

            lock (this.FCS)
            {
                // When discovery is running the receiver is already open, so subscribing only
                // records the state.
                if (!this.Discovering)
                    res = this.FReceiver.Open(this.FMessageProcessing);

                if (res == 0)
                {
                    // The current availability is taken as the baseline, so OnChange reports only
                    // later changes.
                    this.FAvailable = IrDA.IsIrDAAvailable();
                    this.FSubscribed = true;
                }
            }

            return res;
        }
        /// <summary>
        /// This method unsubscribes the receiver from Hardware change notification.
        /// </summary>
        /// <returns>Zero if unsubscription is successfull, otherwise a WCL IrDA error code.</returns>
        public int Unsubscribe()
        {
            Int32 res;

            if (!this.FSubscribed)
                return wclIrDAErrors.WCL_E_IRDA_NOT_SUBSCRIBED;

            res = 0;

            lock (this.FCS)
            {
                // The receiver is left open while discovery still uses it.
                if (!this.Discovering)
                    this.FReceiver.Close();

                this.FSubscribed = false;
            }

            return res;
        }
        /// <summary>
        /// Specifies receiver's availability.
        /// </summary>
        /// <remarks>
        /// If receiver is unavailable then the value of this property is false.
        /// <br/>This property is read-only.
        /// </remarks>
        public Boolean Available
        {
            // Queries the system on every read, unlike FAvailable, which is updated only by
            // hardware notifications.
            get { return IrDA.IsIrDAAvailable(); }
        }
        /// <summary>
        /// Specifies if the asynchronous discovering is started.
        /// </summary>
        /// <remarks>
        /// If discovering is started then the value of this property is true.
        /// <br/>This property is read-only.
        /// </remarks>
        public Boolean Discovering
        {
            get { return (this.FInitEvent != null); }
        }
        /// <summary>
        /// Specifies the method of Windows Messages processing.
        /// </summary>
        /// <remarks>
        /// Useful with applications which don't process Windows Messages.
        /// <br/>Can be changed only when receiver is not subscribed and is not discovering.
        /// </remarks>
        public wclMessageProcessingMethod MessageProcessing
        {
            get { return this.FMessageProcessing; }
            set
            {
                if (value != this.FMessageProcessing)
                {
                    // Processing mode applies when the receiver opens, so it is locked while the
                    // receiver is in use.
                    if (this.FSubscribed || this.Discovering)
                        throw new wclEIrDAReceiver("You can not change this property while Receiver is subscribed or discovering.");

                    this.FMessageProcessing = value;
                }
            }
        }
        /// <summary>
        /// Specifies receiver's subscription status.
        /// </summary>
        /// <remarks>
        /// If an application subscribed the receiver to Hardware change notification
        /// then the value of this property is true.
        /// <br/>This property is read-only.
        /// </remarks>
        public Boolean Subscribed
        {
            get { return this.FSubscribed; }
        }
        /// <summary>
        /// This event fires when availability is changed.
        /// <seealso cref="Available"/>
        /// </summary>
        public event EventHandler OnChange;
        /// <summary>
        /// This event fires when IrDA device was found.
        /// </summary>
        public event wclIrDADevicesFoundEvent OnDevicesFound;

        /// <summary>
        /// Carries one found device from the worker thread to MessageReceived.
        /// </summary>
        private class wclIrDADevicesFoundMessage : wclIrDACategoryMessage
        {
            private readonly wclIrDADevice FDevice;

            public wclIrDADevicesFoundMessage(wclIrDADevice Device)
                : base(wclIrDAReceiver.WCL_MSG_ID_IRDA_DEVICES_FOUND)
            {
                this.FDevice = Device;
            }

            public wclIrDADevice Device { get { return this.FDevice; } }
        }
    }
    /// <summary>
    /// WCL IrDA exception.
    /// </summary>
    public class wclEIrDA : wclException
    {
        /// <summary>
        /// Class's constructor.
        /// </summary>
        public wclEIrDA(String message) : base(message) { }
    }
    /// <summary>
    /// Exception for all IrDA Receiver's exceptions.
    /// </summary>
    public class wclEIrDAReceiver : wclEIrDA
    {
        /// <summary>
        /// Class's constructor.
        /// </summary>
        public wclEIrDAReceiver(String message) : base(message) { }
    }
    /// <summary>
    /// Exception for all IrDA Client's exceptions.
    /// </summary>
    public class wclEIrDAClient : wclEIrDA
    {
        /// <summary>
        /// Class's constructor.
        /// </summary>
        public wclEIrDAClient(String message) : base(message) { }
    }
    /// <summary>
    /// Exception for all IrDA Server's exceptions.
    /// </summary>
    public class wclEIrDAServer : wclEIrDA
    {
        /// <summary>
        /// Class's constructor.
        /// </summary>
        public wclEIrDAServer(String message) : base(message) { }
    }
    /// <summary>
    /// wclIrDAServer class.
    /// </summary>
    public class wclIrDAServer
    {
        private wclMessageProcessingMethod FMessageProcessing;
        private wclIrDAConnectionMode FMode;
        private String FService;
        private wclCustomConnection FConnection;
        private void ServerClosed(Object Sender, Int32 Reason)
        {
            this.DoClosed(Reason);
        }
        /// <summary>
        /// OnConnect is raised for every attempt, but a processor is created only for a connection
        /// that succeeded.
        /// </summary>
        private void ServerConnect(Object Sender, wclServerClientConnection Client, Int32 Error)
        {
            wclIrDAServerClientConnection IrClient;

            IrClient = (wclIrDAServerClientConnection)Client;

            this.DoConnect(IrClient, Error);

            if (Error == 0)
                this.DoCreateProcessor(IrClient);
        }
        private void ServerData(Object Sender, wclServerClientDataConnection Client, Byte[] Data)
        {
            this.DoData((wclIrDAServerClientConnection)Client, Data);
        }
        private void ServerDisconnect(Object Sender, wclServerClientConnection Client, Int32 Reason)
        {
            wclIrDAServerClientConnection IrClient;

            IrClient = (wclIrDAServerClientConnection)Client;

            // OnDestroyProcessor runs before the fallback dispose, so a handler can dispose and
            // clear the processor itself; whatever is still assigned after that is disposed here.
            // Disconnect is reported last.
            if (IrClient.Processor != null)
            {
                this.DoDestroyProcessor(IrClient);

                if (IrClient.Processor != null)
                    IrClient.Processor.Dispose();
            }

            this.DoDisconnect(IrClient, Reason);
        }
        private void ServerListen(Object Sender, EventArgs e)
        {
            this.DoListen();
        }
        /// <summary>
        /// This method raises OnClosed event.
        /// </summary>
        /// <param name="Reason">A reason of closing.</param>
        protected virtual void DoClosed(Int32 Reason)
        {
            if (this.OnClosed != null)
                this.OnClosed(this, Reason);
        }
        /// <summary>
        /// This method raises OnConnect event.
        /// </summary>
        /// <param name="Client">An IrDA client's connection.</param>
        /// <param name="Error">A connection status.</param>
        protected virtual void DoConnect(wclIrDAServerClientConnection Client, Int32 Error)
        {
            if (this.OnConnect != null)
                this.OnConnect(this, Client, Error);
        }
        /// <summary>
        /// This method raises OnCreateProcessor event.
        /// </summary>
        /// <param name="Connection">An IrDA client's connection.</param>
        protected virtual void DoCreateProcessor(wclServerClientDataConnection Connection)
        {
            if (this.OnCreateProcessor != null)
                this.OnCreateProcessor(this, Connection);
        }
        /// <summary>
        /// This method raises OnData event.
        /// </summary>
        /// <param name="Client">An IrDA client's connection.</param>
        /// <param name="Data">Received data.</param>
        protected virtual void DoData(wclIrDAServerClientConnection Client, Byte[] Data)
        {
            if (this.OnData != null)
                this.OnData(this, Client, Data);
        }
        /// <summary>
        /// This method raises OnDestroyProcessor event.
        /// </summary>
        /// <param name="Connection">An IrDA client's connection.</param>
        protected virtual void DoDestroyProcessor(wclServerClientDataConnection Connection)
        {
            if (this.OnDestroyProcessor != null)
                this.OnDestroyProcessor(this, Connection);
        }
        /// <summary>
        /// This method raises OnDisconnect event.
        /// </summary>
        /// <param name="Client">An IrDA client's connection.</param>
        /// <param name="Reason">A reason of closing.</param>
        protected virtual void DoDisconnect(wclIrDAServerClientConnection Client, Int32 Reason)
        {
            if (this.OnDisconnect != null)
                this.OnDisconnect(this, Client, Reason);
        }
        /// <summary>
        /// This method raises OnListen event.
        /// </summary>
        protected virtual void DoListen()
        {
            if (this.OnListen != null)
                this.OnListen(this, EventArgs.Empty);
        }
        /// <summary>
        /// Class's constructor.
        /// </summary>
        public wclIrDAServer()
            : base()
        {
            this.FMessageProcessing = wclMessageProcessingMethod.Messages;
            // Defaults to 9-wire IrCOMM on the IrCOMM service; Listen uses whatever Mode and
            // Service hold at that time.
            this.FMode = wclIrDAConnectionMode.cmIrComm9Wire;
            this.FService = "IrDA:IrCOMM";

            this.FConnection = new ServerConnection();
            ((ServerConnection)this.FConnection).OnClosed += new wclClientConnectionDisconnectEvent(this.ServerClosed);
            ((ServerConnection)this.FConnection).OnConnect += new wclServerConnectionConnectEvent(this.ServerConnect);
            ((ServerConnection)this.FConnection).OnData += new wclServerConnectionDataEvent(this.ServerData);
            ((ServerConnection)this.FConnection).OnDisconnect += new wclServerConnectionDisconnectEvent(this.ServerDisconnect);
            ((ServerConnection)this.FConnection).OnListen += new EventHandler(this.ServerListen);

            this.OnClosed = null;
            this.OnConnect = null;
            this.OnCreateProcessor = null;
            this.OnData = null;
            this.OnDestroyProcessor = null;
            this.OnDisconnect = null;
            this.OnListen = null;
        }
        /// <summary>
        /// Class's destructor.
        /// </summary>
        ~wclIrDAServer()
        {
            this.Close();

            this.FConnection = null;
        }
        /// <summary>
        /// This method closes a Server Socket and frees all IrDA client's system resources.
        /// </summary>
        /// <returns>Zero if closing is successfull, otherwise a WCL IrDA error code.</returns>
        public Int32 Close()
        {
            return ((ServerConnection)this.FConnection).Close();
        }
        /// <summary>
        /// This method starts listening for the incoming IrDA client's connections.
        /// </summary>
        /// <returns>Zero if successful, otherwise a WCL IrDA error code.</returns>
        public Int32 Listen()
        {
            return ((ServerConnection)this.FConnection).Listen(this.FMessageProcessing, this.FMode, this.FService);
        }
        /// <summary>
        /// This method adds new IAS record.
        /// </summary>
        /// <param name="ClassName">An attribute's class name.</param>
        /// <param name="AttribName">An attribute's name.</param>
        /// <param name="Value">An attribute's value.</param>
        /// <returns>Zero if successful, otherwise a WCL IrDA error code.</returns>
        public Int32 AddIasRecord(String ClassName, String AttribName, Int32 Value)
        {
            return ((ServerConnection)this.FConnection).AddIasRecord(ClassName, AttribName, Value);
        }
        /// <summary>
        /// This method adds new IAS record.
        /// </summary>
        /// <param name="ClassName">An attribute's class name.</param>
        /// <param name="AttribName">An attribute's name.</param>
        /// <param name="Value">An attribute's value.</param>
        /// <returns>Zero if successful, otherwise a WCL IrDA error code.</returns>
        public Int32 AddIasRecord(String ClassName, String AttribName, Byte[] Value)
        {
            return ((ServerConnection)this.FConnection).AddIasRecord(ClassName, AttribName, Value);
        }
        /// <summary>
        /// This method adds new IAS record.
        /// </summary>
        /// <param name="ClassName">An attribute's class name.</param>
        /// <param name="AttribName">An attribute's name.</param>
        /// <param name="CharSet">A character set to be used.</param>
        /// <param name="Value">An attribute's value.</param>
        /// <returns>Zero if successful, otherwise a WCL IrDA error code.</returns>
        public Int32 AddIasRecord(String ClassName, String AttribName, wclIrDACharSet CharSet, Byte[] Value)
        {
            return ((ServerConnection)this.FConnection).AddIasRecord(ClassName, AttribName, CharSet, Value);
        }
        /// <summary>
        /// Specifies list of client's connections.
        /// </summary>
        /// <param name="Index">An index of connection in list.</param>
        /// <returns>Client's connection.</returns>
        /// <remarks>This property is read-only.</remarks>
        public wclIrDAServerClientConnection this[Int32 Index]
        {
            get { return (wclIrDAServerClientConnection)((ServerConnection)this.FConnection)[Index]; }
        }
        /// <summary>
        /// Specifies number of active connections.
        /// </summary>
        /// <remarks>This property is read-only.</remarks>
        public Int32 ClientsCount
        {
            get { return ((ServerConnection)this.FConnection).ClientsCount; }
        }
        /// <summary>
        /// Specifies an IrDA server's state.
        /// </summary>
        /// <remarks>This property is read-only.</remarks>
        public wclServerState State
        {
            get { return ((ServerConnection)this.FConnection).State; }
        }
        /// <summary>
        /// Specifies a method of IrDA server's messages processing.
        /// </summary>
        /// <remarks>Can not be changed when listening.</remarks>
        public wclMessageProcessingMethod MessageProcessing
        {
            get { return this.FMessageProcessing; }
            set
            {
                if (value != this.FMessageProcessing)
                {
                    // Mode, Service and processing method are passed to Listen, so they may change
                    // only while the server is stopped.
                    if (((ServerConnection)this.FConnection).State != wclServerState.ssStopped)
                        throw new wclEServerActive("Can not change this property because server is listening.");

                    this.FMessageProcessing = value;
                }
            }
        }
        /// <summary>
        /// Specifies IrDA server's connection mode.
        /// </summary>
        /// <remarks>Can not be changed when listening.</remarks>
        public wclIrDAConnectionMode Mode
        {
            get { return this.FMode; }
            set
            {
                if (value != this.FMode)
                {
                    if (((ServerConnection)this.FConnection).State != wclServerState.ssStopped)
                        throw new wclEServerActive("Can not change the Mode property because server is listening.");

                    // cmIrLpt is rejected here, so a server can never be set to that mode.
                    if (value == wclIrDAConnectionMode.cmIrLpt)
                        throw new wclEInvalidArgument("cmIrLpt connection mode is not supported by the server.");

                    this.FMode = value;
                }
            }
        }
        /// <summary>
        /// Specifies IrDA server's service string.
        /// </summary>
        /// <remarks>Can not be changed when listening.</remarks>
        public String Service
        {
            get { return this.FService; }
            set
            {
                if (value != this.FService)
                {
                    if (((ServerConnection)this.FConnection).State != wclServerState.ssStopped)
                        throw new wclEServerActive("Can not change the Service property because server is listening.");

                    // Only the empty string is rejected.
                    if (value == "")
                        throw new wclEInvalidArgument("Service can not be an empty string.");

                    this.FService = value;
                }
            }
        }
        /// <summary>
        /// This event occurs after closing the IrDA connection.
        /// </summary>
        public event wclClientConnectionDisconnectEvent OnClosed;
        /// <summary>
        /// This event occurs after new IrDA client is connected.
        /// </summary>
        public event wclIrDAServerConnectEvent OnConnect;
        /// <summary>
        /// This event occurs after client connection is established.
        /// </summary>
        public event wclServerConnectionProcessorEvent OnCreateProcessor;
        /// <summary>
        /// This event occurs when data is received.
        /// </summary>
        public event wclIrDAServerDataEvent OnData;
        /// <summary>
        /// This event occurs when a client with a data processor is disconnected.
        /// </summary>
        public event wclServerConnectionProcessorEvent OnDestroyProcessor;
        /// <summary>
        /// This event occurs when the client is disconnected.
        /// </summary>
        public event wclIrDAServerDisconnectEvent OnDisconnect;
        /// <summary>
        /// This event occurs when the server starts listening for a connections.
        /// </summary>
        public event EventHandler OnListen;
    }
}
