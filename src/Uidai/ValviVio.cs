/*
 * Wraps the native ValviVio library behind a static API. Initialize copies managed service
 * settings into ANSI structures in unmanaged memory, attaches the caller's handlers to private
 * static events, and gives the native side function pointers to the static On* methods. Those
 * methods turn native callbacks for logs, events, preview frames, network send/receive and face
 * capture into .NET event invocations. For send/receive and face capture they also build the
 * native reply from whatever the handler left in the event args. Capture and GetDeviceInfo return
 * strings read from native buffers that are then released with ValviVioFree, and every native
 * result code is checked with NBErrors.RequireNoErr.
 */
using System;
using System.Runtime.InteropServices;
using QuasaVo.System;

namespace QuasaVo.Uidai {
    public static class ValviVio {

        /// <summary>
        /// Managed mirror of the native service settings, filled from ValviVioServiceInfo and
        /// marshaled once by Initialize. Field order is the native layout, so adding, removing or
        /// reordering fields shifts every later offset. String fields marshal as ANSI char pointers
        /// that Marshal.StructureToPtr allocates and Marshal.DestroyStructure frees.
        /// </summary>
        private struct ValviVioServiceInfoAData {
            public ValviVioEnvironment eEnvironment;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szPlatformId;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szPlatformName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szPlatformVersion;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szDpId;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szRdsId;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szRdsVer;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szPublicKeyFolder;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szPrivateKeyFolder;
            public IntPtr pLicenseData; // unmanaged memory for license data
            public UIntPtr stLicenseDataSize; // license data size
            public bool bSafetyNetEnabled;
            public bool bHasSpi;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szDeviceSpiName;
            /// <summary>
            /// Pin numbers are signed 32-bit values copied as given, and this struct does no range
            /// check on them.
            /// </summary>
            public Int32 uiDeviceSpiAwakePin;
            public Int32 uiDeviceSpiResetPin;
            public Int32 uiDeviceSpiChipSelectPin;
            public UInt32 uiDeviceSpiFlags;
            public bool bEnableAntilatent;
            public bool bEnableAntispoofing;
            public Int32 iAntispoofingThreshold;
            public bool bHasUart;
            public Int32 iUartPort;
            public bool bHasBluetooth;
            
            /// <summary>
            /// This field stays private and is still marshaled, inline as the six address bytes. Its
            /// position after bHasBluetooth is part of the native layout.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            private byte[] aBluetoothAddress;

            /// <summary>
            /// Copies field by field with no validation, so a null string becomes a null pointer
            /// when marshaled. The license pointer, its size and the safety-net flag are set to
            /// fixed values whatever the input holds.
            /// </summary>
            internal ValviVioServiceInfoAData(ValviVioServiceInfo serviceInfo) {
                eEnvironment = serviceInfo.Environment;
                szPlatformId = serviceInfo.PlatformId;
                szPlatformName = serviceInfo.PlatformName;
                szPlatformVersion = serviceInfo.PlatformVersion;
                szDpId = serviceInfo.DpId;
                szRdsId = serviceInfo.RdsId;
                szRdsVer = serviceInfo.RdsVer;
                szPublicKeyFolder = serviceInfo.PublicKeyFolder;
                szPrivateKeyFolder = serviceInfo.PrivateKeyFolder;
                pLicenseData = (IntPtr)0; // NULL
                stLicenseDataSize = (UIntPtr)0;
                // Safety-net checking is always off, which matches the callback block leaving
                // pCheckSafetyNetProc at zero.
                bSafetyNetEnabled = false;
                bHasSpi = serviceInfo.HasSpi;
                szDeviceSpiName = serviceInfo.DeviceSpiName;
                uiDeviceSpiAwakePin = serviceInfo.DeviceSpiAwakePin;
                uiDeviceSpiResetPin = serviceInfo.DeviceSpiResetPin;
                uiDeviceSpiChipSelectPin = serviceInfo.DeviceSpiChipSelectPin;
                uiDeviceSpiFlags = serviceInfo.DeviceSpiFlags;
                bEnableAntilatent = serviceInfo.EnableAntilatent;
                bEnableAntispoofing = serviceInfo.EnableAntispoofing;
                iAntispoofingThreshold = serviceInfo.AntispoofingThreshold;
                bHasUart = serviceInfo.HasUart;
                iUartPort = serviceInfo.UartPort;
                bHasBluetooth = serviceInfo.HasBluetooth;
                // The array reference is copied as is. The ByValArray attribute makes marshaling
                // write it inline as six bytes when the struct is placed in unmanaged memory.
                aBluetoothAddress = serviceInfo.BluetoothAddress;
            }
        }

        /// <summary>
        /// Callback signatures that the native side calls with stdcall. Each returns an int status
        /// to the native caller, and the On* methods below return 0 on success. pParam carries the
        /// context pointer from the callback block, which Initialize always sets to zero.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int ValviVioLogProcA(
            ValviVioLogType eLogtype,
            [MarshalAs(UnmanagedType.LPStr)]
            string szLogMessage,
            IntPtr pParam);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int ValviVioEventProc(
            ValviVioEventType eEventType,
            [MarshalAs(UnmanagedType.LPStr)]
            string szEventDetails,
            IntPtr pParam);

        /// <summary>
        /// Both packet pointers stay raw. OnSendReceive reads the request with
        /// Marshal.PtrToStructure and passes the response pointer to ValviVioReceivePacketCreateA,
        /// which fills it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int ValviVioSendReceiveProcA(
            IntPtr psPacket,
            IntPtr psResponsePacket,
            IntPtr pParam);

        /// <summary>
        /// The frame arrives as a raw pointer plus a byte size. OnPreview copies it into a managed
        /// array before raising the event, so handlers never hold the native pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int ValviVioPreviewProcA(
            [MarshalAs(UnmanagedType.LPStr)]
            string szStatus, 
            UInt32 uiWidth, 
            UInt32 uiHeight, 
            IntPtr pBuffer,
            UIntPtr stBufferSize, 
            IntPtr pParam);

        /// <summary>
        /// Only a response pointer is supplied. OnCaptureFace fills it through
        /// ValviVioCaptureFaceResponseCreateA when a handler provides a response.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int ValviVioCaptureFaceProcA(
            IntPtr psResponse, 
            IntPtr pParam);

        /// <summary>
        /// Callback table passed to ValviVioInitializeA. Each delegate field marshals as a native
        /// function pointer, and a null delegate marshals as a null pointer, which is how
        /// Initialize leaves out callbacks that have no handler. The block is freed right after
        /// initialization, so the pointers stay usable only because the delegates live in static
        /// readonly fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
        private struct ValviVioServiceCallbackInfoAData {
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public ValviVioLogProcA pLogProc;
            public IntPtr pLogProcParam;
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public ValviVioEventProc pEventProc;
            public IntPtr pEventProcParam;
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public ValviVioSendReceiveProcA pSendReceiveProc;
            public IntPtr pSendReceiveProcParam;
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public ValviVioPreviewProcA pPreviewProc;
            public IntPtr pPreviewProcParam;
            /// <summary>
            /// Kept as a raw pointer with no delegate type. The constructor always zeroes both this
            /// field and its parameter.
            /// </summary>
            public IntPtr pCheckSafetyNetProc;
            public IntPtr pCheckSafetyNetParam;
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public ValviVioCaptureFaceProcA pCaptureFaceProc;
            public IntPtr pCaptureFaceProcParam;

            /// <summary>
            /// Parameters pair each callback with its context pointer, in the same order as the
            /// fields.
            /// </summary>
            internal ValviVioServiceCallbackInfoAData(
                ValviVioLogProcA logProc, 
                IntPtr logProcParam,
                ValviVioEventProc eventProc,
                IntPtr eventProcParam,
                ValviVioSendReceiveProcA sendReceiveProc, 
                IntPtr sendReceiveProcParam,
                ValviVioPreviewProcA previewProc, 
                IntPtr previewProcParam,
                ValviVioCaptureFaceProcA faceCaptureProc, 
                IntPtr faceCaptureProcParam) {
                this.pLogProc = logProc;
                this.pLogProcParam = logProcParam;
                this.pEventProc = eventProc;
                this.pEventProcParam = eventProcParam;
                this.pSendReceiveProc = sendReceiveProc;
                this.pSendReceiveProcParam = sendReceiveProcParam;
                this.pPreviewProc = previewProc;
                this.pPreviewProcParam = previewProcParam;
                this.pCheckSafetyNetProc = IntPtr.Zero;
                this.pCheckSafetyNetParam = IntPtr.Zero;
                this.pCaptureFaceProc = faceCaptureProc;
                this.pCaptureFaceProcParam = faceCaptureProcParam;
            }
        }

        /// <summary>
        /// Personal-information part of the demographics. Every value, including the match
        /// percentages, is passed as an ANSI string, and a default instance marshals each field as
        /// a null pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
        private struct ValviVioPersonalInformationAData {

            [MarshalAs(UnmanagedType.LPStr)]
            public string szMatchStrategy;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szMatchNamePercentage;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szLocalName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szMatchLocalNamePercentage;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szGender;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szDob;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szDobt;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szAge;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szPhone;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szEmail;

            public ValviVioPersonalInformationAData(ValviVioPersonalInformation pi) {
                this.szMatchStrategy = pi.MatchStrategy;
                this.szName = pi.Name;
                this.szMatchNamePercentage = pi.MatchNamePercentage;
                this.szLocalName = pi.LocalName;
                this.szMatchLocalNamePercentage = pi.MatchLocalNamePercentage;
                this.szGender = pi.Gender;
                this.szDob = pi.Dob;
                this.szDobt = pi.Dobt;
                this.szAge = pi.Age;
                this.szPhone = pi.Phone;
                this.szEmail = pi.Email;
            }
        }

        /// <summary>
        /// Structured address block, copied field for field from ValviVioPersonalAddress in native
        /// order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
        private struct ValviVioPersonalAddressAData {

            [MarshalAs(UnmanagedType.LPStr)]
            public string szMatchStrategy;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szCareOf;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szHouse;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szStreet;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szLandmark;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szLocality;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szCity;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szPoName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szSubDistrict;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szDistrict;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szState;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szPinCode;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szCountry;

            public ValviVioPersonalAddressAData(ValviVioPersonalAddress pa) {
                this.szMatchStrategy = pa.MatchStrategy;
                this.szCareOf = pa.CareOf;
                this.szHouse = pa.House;
                this.szStreet = pa.Street;
                this.szLandmark = pa.Landmark;
                this.szLocality = pa.Locality;
                this.szCity = pa.City;
                this.szPoName = pa.PoName;
                this.szSubDistrict = pa.SubDistrict;
                this.szDistrict = pa.District;
                this.szState = pa.State;
                this.szPinCode = pa.PinCode;
                this.szCountry = pa.Country;
            }
        }

        /// <summary>
        /// Free-text address block, with its match percentages held as strings.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
        private struct ValviVioPersonalFullAddressAData {

            [MarshalAs(UnmanagedType.LPStr)]
            public string szMatchStrategy;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szAddress;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szMatchAddressPercentage;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szLocalAddress;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szMatchLocalAddressPercentage;

            public ValviVioPersonalFullAddressAData(ValviVioPersonalFullAddress pfa) {
                this.szMatchStrategy = pfa.MatchStrategy;
                this.szAddress = pfa.Address;
                this.szMatchAddressPercentage = pfa.MatchAddressPercentage;
                this.szLocalAddress = pfa.LocalAddress;
                this.szMatchLocalAddressPercentage = pfa.MatchLocalAddressPercentage;
            }
        }

        /// <summary>
        /// Nests the three blocks inline rather than as pointers. The native layout is therefore
        /// the language pointer followed by the full contents of each block in turn. The private
        /// fields are still marshaled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
        private struct ValviVioDemographicsAData {
            
            [MarshalAs(UnmanagedType.LPStr)]
            public string szLang;

            private ValviVioPersonalInformationAData sPi;
            private ValviVioPersonalAddressAData sPa;
            private ValviVioPersonalFullAddressAData sPfa;

            public ValviVioDemographicsAData(
                string lang, 
                ValviVioPersonalInformationAData pi, 
                ValviVioPersonalAddressAData pa,
                ValviVioPersonalFullAddressAData pfa) {
                this.szLang = lang;
                this.sPi = pi;
                this.sPa = pa;
                this.sPfa = pfa;
            }
        }


        /// <summary>
        /// Request for one capture call, built fresh by Capture, written to unmanaged memory and
        /// released after the call. Fields without an access modifier are private but are still
        /// marshaled, and their order fixes the native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
        private struct ValviVioCaptureInfoAData {
            public ValviVioEnvironment eEnvironment;

            [MarshalAs(UnmanagedType.LPStr)]
            public string szPidVer;
            public ValviVioDemographicsAData sDemo;
            public Int32 iTimeout;
            
            /// <summary>
            /// Fixed inline array of FingerCountMax entries. uiFingerPositionsCount gives how many
            /// of them are in use.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst=FingerCountMax)]
            ValviVioBiometricPosition[] areFingerPositions;
            public UInt32 uiFingerPositionsCount;
            ValviVioBiometricTemplateFormat eFingerTemplateFormat;
            public UInt32 uiFaceCount;
            ValviVioBiometricTemplateFormat eFaceTemplateFormat;
            ValviVioPidFormat ePidFormat;
            [MarshalAs(UnmanagedType.LPStr)]
            public String szOtp;
            [MarshalAs(UnmanagedType.LPStr)]
            public String szWadh;

            public ValviVioCaptureInfoAData(ValviVioCaptureInfo captureInfo) {
                this.eEnvironment = captureInfo.Environment;
                // A null Demographics becomes an all-default block, and each null sub-block
                // becomes a default struct, so the native side sees null string pointers instead
                // of missing memory. Example: Demographics with only Pi set gives a filled
                // information block and two empty address blocks.
                this.sDemo = 
                    captureInfo.Demographics != null ? 
                    new ValviVioDemographicsAData(
                        captureInfo.Demographics.Language,
                        captureInfo.Demographics.Pi != null ? new ValviVioPersonalInformationAData(captureInfo.Demographics.Pi) : new ValviVioPersonalInformationAData(),
                        captureInfo.Demographics.Pa != null ? new ValviVioPersonalAddressAData(captureInfo.Demographics.Pa) : new ValviVioPersonalAddressAData(),
                        captureInfo.Demographics.Pfa != null ? new ValviVioPersonalFullAddressAData(captureInfo.Demographics.Pfa) : new ValviVioPersonalFullAddressAData()) :
                        new ValviVioDemographicsAData();
                this.szPidVer = captureInfo.PidVersion;
                this.iTimeout = captureInfo.Timeout;
                // Always allocates all ten slots so the ByValArray has its full length. Example:
                // two finger positions fill slots 0 and 1, set the count to 2, and leave slots 2
                // to 9 at the enum default. Eleven positions make the loop index slot 10 and throw
                // IndexOutOfRangeException. A null FingerPositions throws at Length.
                this.areFingerPositions = new ValviVioBiometricPosition[FingerCountMax];
                this.uiFingerPositionsCount = (uint)captureInfo.FingerPositions.Length;
                for (uint i = 0; i < this.uiFingerPositionsCount; i++) {
                    this.areFingerPositions[i] = captureInfo.FingerPositions[i];
                }
                this.eFingerTemplateFormat = captureInfo.FingerTemplateFormat;
                this.uiFaceCount = captureInfo.FaceCount;
                this.eFaceTemplateFormat =  captureInfo.FaceTemplateFormat;
                this.ePidFormat = captureInfo.PidFormat;
                this.szWadh = captureInfo.Wadh;
                this.szOtp = captureInfo.Otp;
            }
        }

        /// <summary>
        /// One header name/value pair. OnSendReceive steps through a native array of these by the
        /// marshaled size of this struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
        private struct ValviVioSendPacketHeaderAData {
            [MarshalAs(UnmanagedType.LPStr)]
            public string szHeader;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szValue;
        }

        /// <summary>
        /// Request the native library asks the host to send. arsHeaders points to uiHeaderCount
        /// contiguous header structs, and pData points to stDataSize bytes of body.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
        private struct ValviVioSendPacketAData {
            public ValviVioSendPacketProtocol eProtocol;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szHost;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szPath;
            public ValviVioSendPacketMethod eMethod;
            [MarshalAs(UnmanagedType.LPStr)]
            public string szContentType;
            public IntPtr arsHeaders;
            public UInt32 uiHeaderCount;
            public IntPtr pData;
            public UIntPtr stDataSize;
        }

        /// <summary>
        /// Sets the length of the inline finger array. Both the SizeConst attribute and the
        /// constructor's allocation depend on it.
        /// </summary>
        private const int FingerCountMax = 10;

        #region dllimport functions
        /// <summary>
        /// Entry points of the native ValviVio library. All use stdcall and return an int result,
        /// which callers in this class check with NBErrors.RequireNoErr.
        /// </summary>
        [DllImport("ValviVio", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 ValviVioInitializeA(
            IntPtr psServiceInfo,
            IntPtr psCustomInterface,
            IntPtr psCallbackInfo,
            UInt32 uiFlags);
        
        [DllImport("ValviVio", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 ValviVioGetStatus([Out] out ValviVioStatus peValue);

        [DllImport("ValviVio", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 ValviVioTerminate();

        [DllImport("ValviVio", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 ValviVioReset();

        [DllImport("ValviVio", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 ValviVioRotateKeys();
        
        [DllImport("ValviVio", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 ValviVioKeepAlive(
            Boolean bForceHeartbeat);
        
        /// <summary>
        /// Returns a native string pointer through the out parameter. GetDeviceInfo releases it
        /// with ValviVioFree.
        /// </summary>
        [DllImport("ValviVio", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 ValviVioGetDeviceInfoA(
            [Out] out IntPtr pPointer);

        [DllImport("ValviVio", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 ValviVioCaptureA(
            IntPtr psCaptureInfo,
            [Out] out IntPtr pPointer);

        /// <summary>
        /// Builds the native reply into the memory at pPointer from a managed byte array passed as
        /// a data pointer, with its length given separately.
        /// </summary>
        [DllImport("ValviVio", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 ValviVioReceivePacketCreateA(
            UInt32 uiStatusCode,
            [MarshalAs(UnmanagedType.LPStr)]
            string szStatusReason,
            [MarshalAs(UnmanagedType.LPStr)]
            string szContentType,
            Byte[] pData,
            [MarshalAs(UnmanagedType.SysUInt)]
            UIntPtr stDataSize,
            IntPtr pPointer);

        /// <summary>
        /// Used here to release the buffers returned by ValviVioGetDeviceInfoA and
        /// ValviVioCaptureA.
        /// </summary>
        [DllImport("ValviVio", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 ValviVioFree(
            IntPtr pPointer);

        [DllImport("ValviVio", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 ValviVioCaptureFaceResponseCreateA(
            UInt32 uiStatusCode,
            [MarshalAs(UnmanagedType.LPStr)]
            string szStatusReason,
            Byte[] pFaceData,
            [MarshalAs(UnmanagedType.SysUInt)]
            UIntPtr stFaceDataSize,
            IntPtr pPointer);
        #endregion

        /// <summary>
        /// Static readonly delegate instances stay reachable for the life of the process. The
        /// garbage collector therefore cannot collect them while the native library holds the
        /// function pointers made from them. A delegate created inside Initialize would have no
        /// such root once the method returned.
        /// </summary>
        private static readonly ValviVioEventProc ValviVioEventCallback = OnEvent;
        private static readonly ValviVioSendReceiveProcA ValviVioSendReceiveCallback = OnSendReceive;
        private static readonly ValviVioLogProcA ValviVioLogCallback = OnLog;
        private static readonly ValviVioPreviewProcA ValviVioPreviewCallback = OnPreview;
        private static readonly ValviVioCaptureFaceProcA ValviVioCaptureFaceCallback = OnCaptureFace;

        /// <summary>
        /// Queries the native library on every read, with nothing cached.
        /// </summary>
        public static ValviVioStatus Status {
            get {
                ValviVioStatus getValue;
                NBErrors.RequireNoErr(ValviVioGetStatus(out getValue));
                return getValue;
            }
        }

        /// <summary>
        /// Copies the frame before raising PreviewEvent, so handlers get a managed array that is
        /// independent of the native buffer. A null buffer pointer gives an empty array, whatever
        /// size is reported.
        /// </summary>
        private static int OnPreview(
            string szStatus, 
            uint uiWidth, 
            uint uiHeight, 
            IntPtr pBuffer, 
            UIntPtr stBufferSize,
            IntPtr pParam) {
            try {
                
                Byte[] buffer = new Byte[0];
                if (pBuffer != IntPtr.Zero) {
                    // ToUInt64 keeps the full size_t value, and Marshal.Copy then copies exactly
                    // that many bytes from the native buffer.
                    buffer = new Byte[stBufferSize.ToUInt64()];
                    Marshal.Copy(pBuffer, buffer, 0, buffer.Length);
                }
                // The event is read into a local first, so the null check and the call see the
                // same delegate even if handlers change on another thread. The sender is null
                // because the class is static.
                ValviVioPreviewEventHandler evt = PreviewEvent;
                if (evt != null) {
                    evt(null, new ValviVioPreviewEventArgs(szStatus, uiWidth, uiHeight, buffer));
                }
            } catch (Exception e) {
                return NBErrors.SetLast(e);
            }
            return 0;
        }

        /// <summary>
        /// Forwards a native log line to LogEvent, with the same snapshot and error handling as
        /// OnPreview.
        /// </summary>
        private static int OnLog(ValviVioLogType eLogType, string szLogMessage, IntPtr pParam) {
            try {
                ValviVioLogEventHandler evt = LogEvent;
                if (evt != null) {
                    evt(null, new ValviVioLogEventArgs(eLogType, szLogMessage));
                }
            } catch (Exception e) {
                return NBErrors.SetLast(e);
            }
            return 0;
            
        }

        /// <summary>
        /// Forwards a native event and its detail string to EventEvent, with the same snapshot and
        /// error handling as OnPreview.
        /// </summary>
        private static int OnEvent(ValviVioEventType eEventType, string szEventDetails, IntPtr pParam) {
            try {
                ValviVioEventEventHandler evt = EventEvent;
                if (evt != null) {
                    evt(null, new ValviVioEventEventArgs(eEventType, szEventDetails));
                }
            } catch (Exception e) {
                return NBErrors.SetLast(e);
            }
            return 0;
        }

        /// <summary>
        /// Unpacks the native request into a managed ValviVioSendPacket and lets the
        /// SendReceiveEvent handler perform the exchange. It then writes the handler's reply into
        /// psResponsePacket. If no handler is attached, or the handler leaves ReceivePacket null,
        /// nothing is written to the response and 0 is still returned.
        /// </summary>
        private static int OnSendReceive(IntPtr psPacket, IntPtr psResponsePacket, IntPtr pParam) {
            try  {
                ValviVioSendPacketAData sendPacket = 
                    (ValviVioSendPacketAData)Marshal.PtrToStructure(psPacket, typeof(ValviVioSendPacketAData));

                ValviVioSendPacketHeader[] headers = new ValviVioSendPacketHeader[sendPacket.uiHeaderCount];
                IntPtr pHeader = sendPacket.arsHeaders;
                // Headers are walked by pointer arithmetic over a contiguous native array.
                // Example: in a 64-bit process each header struct is two pointers, 16 bytes, so
                // three headers are read at offsets 0, 16 and 32 from arsHeaders.
                for (UInt32 i = 0; i < sendPacket.uiHeaderCount; i++) {
                    ValviVioSendPacketHeaderAData header =
                        (ValviVioSendPacketHeaderAData)Marshal.PtrToStructure(pHeader, typeof(ValviVioSendPacketHeaderAData));
                    headers[i] = new ValviVioSendPacketHeader(header.szHeader, header.szValue);
                    pHeader = pHeader + Marshal.SizeOf(typeof(ValviVioSendPacketHeaderAData));
                }       
                 
                // A zero size skips Marshal.Copy, so a null pData with no body is never read.
                Byte[] data = (new Byte[sendPacket.stDataSize.ToUInt64()]);
                if (data.Length > 0) {
                    Marshal.Copy(sendPacket.pData, data, 0, data.Length);
                }

                ValviVioSendReceiveEventArgs evtArgs = new ValviVioSendReceiveEventArgs(new ValviVioSendPacket(
                    sendPacket.eProtocol,
                    sendPacket.szHost,
                    sendPacket.szPath,
                    sendPacket.eMethod,
                    sendPacket.szContentType,
                    headers,
                    data
                    ));

                ValviVioSendReceiveEventHandler evt = SendReceiveEvent;
                if (evt != null) {
                    evt(null, evtArgs);
                }

                // The reply is built only when a handler set ReceivePacket. Its data length is
                // cast to uint for the size. A null Data throws at Length and is reported through
                // the catch like any other failure.
                if (evtArgs.ReceivePacket != null) {
                    ValviVioReceivePacket receivePacket = evtArgs.ReceivePacket;
                    NBErrors.RequireNoErr(ValviVioReceivePacketCreateA(
                        receivePacket.StatusCode,
                        receivePacket.StatusReason,
                        receivePacket.ContentType,
                        receivePacket.Data,
                        new UIntPtr((uint)receivePacket.Data.Length),
                        psResponsePacket
                    ));
                }
            } catch (Exception e) {
                return NBErrors.SetLast(e);
            }
            return 0;
        }

        /// <summary>
        /// Lets CaptureFaceEvent handlers supply a face response. Without a handler, or with a null
        /// Response, nothing is written to psResponse.
        /// </summary>
        private static int OnCaptureFace(IntPtr psResponse, IntPtr pParam) {
            try {

                ValviVioCaptureFaceEventArgs evtArgs = new ValviVioCaptureFaceEventArgs();

                ValviVioCaptureFaceEventHandler evt = CaptureFaceEvent;
                if (evt != null) {
                    evt(null, evtArgs);
                }

                // A null FaceData is passed as a null array with size 0, so a reply that carries
                // only a status and reason is allowed.
                if (evtArgs.Response != null) {
                    ValviVioCaptureFaceResponse faceResponse = evtArgs.Response;
                    NBErrors.RequireNoErr(ValviVioCaptureFaceResponseCreateA(
                        faceResponse.StatusCode,
                        faceResponse.StatusReason,
                        faceResponse.FaceData,
                        new UIntPtr((uint)(faceResponse.FaceData != null ? faceResponse.FaceData.Length : 0)),
                        psResponse
                    ));
                }
            } catch (Exception e) {
                return NBErrors.SetLast(e);
            }
            return 0;
        }


        #region api functions

        /// <summary>
        /// Convenience overload that passes 0 as the native flags.
        /// </summary>
        public static void Initialize(
            ValviVioServiceInfo serviceInfo,
            ValviVioEventEventHandler eventEvent,
            ValviVioSendReceiveEventHandler sendReceiveEvent,
            ValviVioLogEventHandler logEvent,
            ValviVioPreviewEventHandler previewEvent,
            ValviVioCaptureFaceEventHandler faceCaptureEvent) {

            Initialize(serviceInfo, eventEvent, sendReceiveEvent, logEvent, previewEvent, faceCaptureEvent, 0);
        }

        /// <summary>
        /// Attaches the given handlers, marshals the service and callback blocks into unmanaged
        /// memory, and calls ValviVioInitializeA. Only callbacks with a non-null handler get a
        /// function pointer. Handlers are added with +=, so repeated calls accumulate them until
        /// Terminate clears the events.
        /// </summary>
        public static void Initialize(
            ValviVioServiceInfo serviceInfo,
            ValviVioEventEventHandler eventEvent,
            ValviVioSendReceiveEventHandler sendReceiveEvent,
            ValviVioLogEventHandler logEvent,
            ValviVioPreviewEventHandler previewEvent,
            ValviVioCaptureFaceEventHandler faceCaptureEvent,
            UInt32 flags) {

            // Handlers are attached before the native call, so a callback arriving during
            // ValviVioInitializeA already finds them.
            if (eventEvent != null) {
                EventEvent += eventEvent;
            }

            if (sendReceiveEvent != null) {
                SendReceiveEvent += sendReceiveEvent;
            }

            if (logEvent != null) {
                LogEvent += logEvent;
            }

            if (previewEvent != null) {
                PreviewEvent += previewEvent;
            }

            if (faceCaptureEvent != null) {
                CaptureFaceEvent += faceCaptureEvent;
            }

            ValviVioServiceInfoAData serviceInfoData = new ValviVioServiceInfoAData(serviceInfo);
            ValviVioServiceCallbackInfoAData callbackInfoData = 
                new ValviVioServiceCallbackInfoAData(
                    (logEvent != null ? ValviVioLogCallback : null), IntPtr.Zero,
                    (eventEvent != null ? ValviVioEventCallback : null), IntPtr.Zero,
                    (sendReceiveEvent != null ? ValviVioSendReceiveCallback : null), IntPtr.Zero,
                    (previewEvent != null ? ValviVioPreviewCallback : null), IntPtr.Zero,
                    (faceCaptureEvent != null ? ValviVioCaptureFaceCallback : null), IntPtr.Zero
                );

            
            // The service info block is freed in the outer finally whether or not initialization
            // succeeds, so the native library must copy what it needs during ValviVioInitializeA.
            IntPtr pInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ValviVioServiceInfoAData)));
            bool hasInfoData = false;
            try {
                Marshal.StructureToPtr(serviceInfoData, pInfo, false);
                hasInfoData = true;

                // The callback block has its own try, so it is destroyed and freed right after the
                // native call, before the outer catch and finally run.
                IntPtr pCallbackInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ValviVioServiceCallbackInfoAData)));
                // Set only after StructureToPtr has written the block. Until then DestroyStructure
                // is skipped, because the memory does not yet hold a valid structure.
                Boolean hasCallbackData = false;

                try {
                    Marshal.StructureToPtr(callbackInfoData, pCallbackInfo, false);
                    hasCallbackData = true;

                    // flags are passed through unchanged, and the custom-interface pointer is
                    // always zero.
                    NBErrors.RequireNoErr(ValviVioInitializeA(
                        pInfo, 
                        IntPtr.Zero, 
                        pCallbackInfo,
                        flags));
                } finally {
                    if (hasCallbackData) {
                        Marshal.DestroyStructure(pCallbackInfo, typeof(ValviVioServiceCallbackInfoAData));   
                    }
                    Marshal.FreeHGlobal(pCallbackInfo);
                }
            } catch (Exception) {
                if (eventEvent != null) {
                    EventEvent -= eventEvent;
                }
                if (sendReceiveEvent != null) {
                    SendReceiveEvent -= sendReceiveEvent;
                }
                if (logEvent != null) {
                    LogEvent -= logEvent;
                }
                if (previewEvent != null) {
                    PreviewEvent -= previewEvent;
                }
                if (faceCaptureEvent != null) {
                    CaptureFaceEvent -= faceCaptureEvent;
                }

                throw;
            } finally {
                // DestroyStructure frees the ANSI strings that StructureToPtr allocated, and
                // FreeHGlobal then frees the block itself.
                if (hasInfoData) {
                    Marshal.DestroyStructure(pInfo, typeof(ValviVioServiceInfoAData));   
                }
                Marshal.FreeHGlobal(pInfo);
            }
        }

        public static void Terminate() {
            NBErrors.RequireNoErr(ValviVioTerminate());
            // The events are cleared only after native termination succeeds. If ValviVioTerminate
            // throws, the handlers stay attached.
            EventEvent = null;
            SendReceiveEvent = null;
            LogEvent = null;
            PreviewEvent = null;
            CaptureFaceEvent = null;
        }

        
        /// <summary>
        /// Forwards to ValviVioRotateKeys and checks its result, without touching any managed
        /// state.
        /// </summary>
        public static void RotateKeys() {
            NBErrors.RequireNoErr(ValviVioRotateKeys());
        }

        /// <summary>
        /// Forwards to ValviVioReset and checks its result. The attached handlers stay as they are.
        /// </summary>
        public static void Reset() {
            NBErrors.RequireNoErr(ValviVioReset());
        }
       
        /// <summary>
        /// Defaults to not forcing a heartbeat.
        /// </summary>
        public static void KeepAlive() {
            KeepAlive(false);
        }

        public static void KeepAlive(bool forceHeartbeat) {
            NBErrors.RequireNoErr(ValviVioKeepAlive(forceHeartbeat));
        }

        /// <summary>
        /// Returns the device info string. The native buffer is released with ValviVioFree in the
        /// finally block, so it is freed even when PtrToStringAnsi fails.
        /// </summary>
        public static string GetDeviceInfo() {
            // Starts at zero, so the finally block skips ValviVioFree when the native call
            // returned no pointer.
            IntPtr pStr = IntPtr.Zero;
            try {
                NBErrors.RequireNoErr(ValviVioGetDeviceInfoA(out pStr));
                return Marshal.PtrToStringAnsi(pStr);
            } finally {
                if (pStr != IntPtr.Zero) {
                    NBErrors.RequireNoErr(ValviVioFree(pStr));
                }
            }
        }

        /// <summary>
        /// Marshals the capture request, runs the native capture and returns the result as a
        /// managed string. In the finally block the native result buffer is released first, then
        /// the marshaled request.
        /// </summary>
        public static string Capture(ValviVioCaptureInfo captureInfo) {
            IntPtr pResult = IntPtr.Zero;
            
            ValviVioCaptureInfoAData captureInfoData = 
                new ValviVioCaptureInfoAData(captureInfo);

            // Allocated outside the try. hasInfoData guards DestroyStructure, so a failed
            // StructureToPtr only frees the raw block.
            IntPtr pInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ValviVioCaptureInfoAData)));
            bool hasInfoData = false;
            try {
                Marshal.StructureToPtr(captureInfoData, pInfo, false);
                hasInfoData = true;

                NBErrors.RequireNoErr(ValviVioCaptureA(pInfo, out pResult));
                // PtrToStringAnsi returns null for a zero pointer, so a successful call that
                // yields no buffer returns null.
                return Marshal.PtrToStringAnsi(pResult);
            } finally {
                if (pResult != IntPtr.Zero) {
                    NBErrors.RequireNoErr(ValviVioFree(pResult));
                }
                if (hasInfoData) {
                    Marshal.DestroyStructure(pInfo, typeof(ValviVioCaptureInfoAData));   
                }
                Marshal.FreeHGlobal(pInfo);
            }
        }
        #endregion
        
        #region eventing
        /// <summary>
        /// The events are private, so handlers are attached only by Initialize and removed only by
        /// its failure path or by Terminate. The On* callbacks read them each time they run.
        /// </summary>
        private static event ValviVioEventEventHandler EventEvent;
        private static event ValviVioSendReceiveEventHandler SendReceiveEvent;
        private static event ValviVioLogEventHandler LogEvent;
        private static event ValviVioPreviewEventHandler PreviewEvent;
        private static event ValviVioCaptureFaceEventHandler CaptureFaceEvent;
        #endregion
    }
}
