/*
 * Finds serial devices through the Windows SetupAPI and reads each device's friendly name and COM
 * port name. EnumAllSerialPortsInfo runs EnumSerialPortsInfo once for the COM port interface class
 * and once for the modem interface class. Each run walks the present interfaces of that class,
 * reads the friendly name with GetProperty and the port name from the device's registry key with
 * GetPortName, then passes both through ProcessFriendName. Failures are absorbed along the way: a
 * failed lookup yields an empty string or the given default, and an exception ends a run with the
 * entries it already has.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Runtime.InteropServices;

using System.ComponentModel;

namespace RelayTimer
{
    public class ComPortInfo
    {
        #region Constants

        internal const int WM_DEVICECHANGE = 537;
        /// <summary>
        /// Compared against handles widened with ToInt64, so -1 matches in both 32-bit and 64-bit
        /// processes.
        /// </summary>
        internal const int INVALID_HANDLE_VALUE = -1;
        /// <summary>
        /// Written as a negative number because 0x80000000 does not fit in a signed int.
        /// </summary>
        internal const int GENERIC_READ = -2147483648;

        internal const int FILE_SHARE_READ = 1;
        internal const int FILE_SHARE_WRITE = 2;

        internal const int OPEN_EXISTING = 3;
        internal const int ERROR_NO_MORE_ITEMS = 259;
        internal const int ERROR_INSUFFICIENT_BUFFER = 122;
        internal const int ERROR_INVALID_DATA = 13;

        // Volume Device Class
        internal const string GUID_DEVINTERFACE_VOLUME = "53f5630d-b6bf-11d0-94f2-00a0c91efb8b";

        // Disk Device Class
        internal const string GUID_DEVINTERFACE_DISK = "53f56307-b6bf-11d0-94f2-00a0c91efb8b";

        // Com Ports
        internal const string GUID_DEVINTERFACE_COMPORT = "86e0d1e0-8089-11d0-9ce4-08003e301f73";
        internal const string GUID_DEVINTERFACE_MODEM = "2C7089AA-2E0E-11D1-B114-00C04FC2AAE4";

        internal const int IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS = 0x00560000;
        
        /// <summary>
        /// EnumSerialPortsInfo combines these two flags so that SetupDiGetClassDevs returns only
        /// devices now present, grouped by device interface class rather than by setup class.
        /// </summary>
        internal const int DIGCF_PRESENT = 0x00000002;
        internal const int DIGCF_DEVICEINTERFACE = 0x00000010;
        internal const int SPDRP_DEVICEDESC = 0x00000000; // DeviceDesc (R/W)
        internal const int SPDRP_CAPABILITIES = 0x0000000F; // Capabilities (R/W) 
        internal const int SPDRP_CLASS = 0x00000007; // Class (R--tied to ClassGUID)
        internal const int SPDRP_CLASSGUID = 0x00000008; // ClassGUID (R/W)
        /// <summary>
        /// Of these property codes, the methods below request only FriendlyName; a device without
        /// one gets GetProperty's default.
        /// </summary>
        internal const int SPDRP_FRIENDLYNAME = 0x0000000C; // FriendlyName (R/W)

        #endregion

        #region VolumeName

        [DllImport("kernel32", SetLastError=true, CharSet=CharSet.Auto)]
        internal static extern bool GetVolumeNameForVolumeMountPoint(
        string volumeName,
        System.Text.StringBuilder uniqueVolumeName,
        int uniqueNameBufferCapacity);

        #endregion

        #region SetupDi
        
        [DllImport("Kernel32.dll", EntryPoint="CreateFile", SetLastError=true)]
        internal static extern IntPtr CreateFile(
           string lpFileName,
           int dwDesiredAccess,
           int dwShareMode,
           IntPtr lpSecurityAttributes,
           int dwCreationDisposition,
           int dwFlagsAndAttributes,
           IntPtr hTemplateFile);

        [DllImport("Kernel32.dll", EntryPoint="DeviceIoControl", SetLastError=true)]
        internal static extern bool DeviceIoControl(
            IntPtr hDevice,
            int dwIoControlCode,
            IntPtr lpInBuffer,
            int nInBufferSize,
            IntPtr lpOutBuffer,
            int nOutBufferSize,
            out int lpBytesReturned,
            IntPtr lpOverlapped);

        [DllImport("Kernel32.dll", EntryPoint="CloseHandle", SetLastError=true)]
        internal static extern bool CloseHandle(
            IntPtr hObject   // handle to object
        );

        /// <summary>
        /// The CM_ functions return a CONFIGRET code, where zero means success, rather than a bool.
        /// </summary>
        [DllImport("setupapi.dll")]
        internal static extern int CM_Get_Parent(
                ref Int32 pdnDevInst,
                Int32 dnDevInst,
                Int32 ulFlags);

        [DllImport("setupapi.dll")]
        internal static extern int CM_Get_Device_ID(
            Int32 dnDevInst,
            System.Text.StringBuilder buffer,
            Int32 bufferLen,
            Int32 ulFlags);

        [DllImport("setupapi.dll")]
        internal static extern int CM_Request_Device_Eject(
            Int32 dnDevInst,
            out PNP_VETO_TYPE pVetoType,
            System.Text.StringBuilder pszVetoName,
            Int32 ulNameLength,
            Int32 ulFlags);

        /// <summary>
        /// Same native entry point as CM_Request_Device_Eject, but the veto type is an IntPtr so
        /// that IntPtr.Zero can be passed when the caller does not want it back.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint="CM_Request_Device_Eject")]
        internal static extern int CM_Request_Device_Eject_NoUi(
            Int32 dnDevInst,
            IntPtr pVetoType,
            System.Text.StringBuilder pszVetoName,
            Int32 ulNameLength,
            Int32 ulFlags);

        /// <summary>
        /// Layout of one entry returned by IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS.
        /// </summary>
        internal struct DISK_EXTENT {
            internal int DiskNumber;
            internal long StartingOffset;
            internal long ExtentLength;
        }
        
        /// <summary>
        /// Members take the values 0 upward in declaration order, so reordering them changes how a
        /// veto code from CM_Request_Device_Eject is read.
        /// </summary>
        internal enum PNP_VETO_TYPE
        {
            Ok,
            TypeUnknown,
            LegacyDevice,
            PendingClose,
            WindowsApp,
            WindowsService,
            OutstandingOpen,
            Device,
            Driver,
            IllegalDeviceRequest,
            InsufficientPower,
            NonDisableable,
            LegacyDriver,
        };
        

        /// <summary>
        /// Declared as a class so it reaches native code as a pointer and null can be passed, as
        /// EnumSerialPortsInfo does. cbSize is computed at run time so it matches the process's
        /// pointer size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class SP_DEVINFO_DATA
        {
            internal int cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
            internal Guid classGuid = Guid.Empty;
            internal int devInst = 0;
            internal IntPtr reserved = IntPtr.Zero;
        }

        [StructLayout(LayoutKind.Sequential, Pack=1)]
        internal class SP_DEVICE_INTERFACE_DATA
        {
            /// <summary>
            /// SetupAPI checks cbSize against the size it expects: 28 bytes in a 32-bit process and
            /// 32 in a 64-bit one, as reserved is pointer-sized.
            /// </summary>
            internal int cbSize = Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DATA));
            internal Guid interfaceClassGuid = Guid.Empty;
            internal int flags = 0;
            internal IntPtr reserved = IntPtr.Zero;
        }

        [StructLayout(LayoutKind.Sequential, Pack=1)]
        internal struct SP_DEVICE_INTERFACE_DETAIL_DATA
        {
            internal int cbSize;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=256)]
            internal short devicePath;
        }

        /// <summary>
        /// enumerator is an Int32 so that 0 passes no enumerator string. The returned set handle is
        /// taken by the enumeration calls and freed with SetupDiDestroyDeviceInfoList.
        /// </summary>
        [DllImport("setupapi.dll")]
        internal static extern IntPtr SetupDiGetClassDevs(
            ref Guid	classGuid,
            Int32		enumerator,
	        IntPtr		hwndParent,
	        Int32		flags);

        /// <summary>
        /// Returns false both when memberIndex is past the last interface and on any other error;
        /// the loop in EnumSerialPortsInfo stops on either.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetupDiEnumDeviceInterfaces(
            IntPtr				            deviceInfoSet,
	        SP_DEVINFO_DATA		            deviceInfoData,
	        ref Guid			            interfaceClassGuid,
	        Int32				            memberIndex,
	        SP_DEVICE_INTERFACE_DATA		deviceInterfaceData);

        [DllImport("setupapi.dll")]
        internal static extern bool SetupDiOpenDeviceInfo(
            IntPtr deviceInfoSet,
            string deviceInstanceId,
            IntPtr hwndParent,
            Int32 openFlags,
            SP_DEVINFO_DATA deviceInfoData);
        
        /// <summary>
        /// Returns a registry key handle that must be closed with RegCloseKey; failure is reported
        /// as INVALID_HANDLE_VALUE.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr SetupDiOpenDevRegKey(
            IntPtr				        deviceInfoSet,
	        SP_DEVINFO_DATA		        deviceInfoData,
            Int32 scope,
            Int32 hwProfile,
            Int32 parameterRegistryValueKind,
	        Int32				        samDesired);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetupDiGetDeviceInterfaceDetail(
            IntPtr deviceInfoSet,
            SP_DEVICE_INTERFACE_DATA deviceInterfaceData,
            IntPtr deviceInterfaceDetailData,
            Int32 deviceInterfaceDetailDataSize,
            ref Int32 requiredSize,
            SP_DEVINFO_DATA deviceInfoData);

        /// <summary>
        /// propertyBufferSize is in bytes, and a property larger than it makes the call return
        /// false.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetupDiGetDeviceRegistryProperty(
            IntPtr deviceInfoSet,
            SP_DEVINFO_DATA deviceInfoData,
            Int32 property,
            out Int32 propertyRegDataType,
            IntPtr propertyBuffer,
            Int32 propertyBufferSize,
            out Int32 requiredSize);

        [DllImport("setupapi.dll")]
        internal static extern uint SetupDiDestroyDeviceInfoList(
            IntPtr deviceInfoSet
        );

        /// <summary>
        /// The Unicode CharSet matches the builder's UTF-16 characters, so lpcbData counts two
        /// bytes per character.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]  
        static extern int RegQueryValueEx(  
            IntPtr hKey,
            string lpValueName,  
            int lpReserved,  
            out uint lpType,  
            System.Text.StringBuilder lpData,  
            ref uint lpcbData);



        [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]  
        static extern int RegCloseKey(
            IntPtr hKey
	    );  

        /// <summary>
        /// Reads the PortName value from the device's registry key. Returns an empty string when
        /// the key cannot be opened or the value cannot be read, and EnumSerialPortsInfo skips such
        /// devices. Throws only on a null devData.
        /// </summary>
        internal static string GetPortName(
            IntPtr _deviceInfoSet,
            SP_DEVINFO_DATA devData)
        {
            if (devData == null) throw new ArgumentNullException("devData");

            string result = string.Empty;
            int scope = 1;
            int hwProfile = 0;
            int parameterRegistryValueKind = 0x00000001;
            IntPtr hDeviceRegistryKey = SetupDiOpenDevRegKey(
                _deviceInfoSet,
                devData,
                scope,
                hwProfile,
                parameterRegistryValueKind,
                0x00020019);

            // Only INVALID_HANDLE_VALUE counts as failure here; ToInt64 holds a 64-bit handle whole.
            if (hDeviceRegistryKey.ToInt64() != INVALID_HANDLE_VALUE)
            {
                // lpcbData is a byte count: 256 bytes are the builder's 128 UTF-16 characters,
                // as the marshaller sizes the native buffer from the builder's capacity.
                System.Text.StringBuilder str = new System.Text.StringBuilder(128);
                uint lpcbData = 256;
                int lpReserved = 0;
                uint lpType;
                
                int status = RegQueryValueEx(hDeviceRegistryKey, "PortName", lpReserved, out lpType, str, ref lpcbData);
                // Zero means success. Any other status leaves result empty, including the one
                // returned for a value too long for the 256-byte buffer.
                if (status == 0)
                    {
                        result = str.ToString();                    
                    }
                // Close the key now that we are finished with it.
                RegCloseKey(hDeviceRegistryKey);
            }

            return result;
        }

        /// <summary>
        /// Reads one device registry property into a fixed 1024-byte native buffer and returns it
        /// as a string. On any failure, including a value larger than the buffer, it returns
        /// defaultValue instead. The buffer is freed on both paths before the method returns.
        /// </summary>
        internal static string GetProperty(
            IntPtr _deviceInfoSet,
            SP_DEVINFO_DATA devData,
            Int32 property,
            string defaultValue)
        {

            if (devData == null) throw new ArgumentNullException("devData");

            int propertyRegDataType = 0;
            int requiredSize;
            int bufferSize = 1024;

            IntPtr propertyBuffer = Marshal.AllocHGlobal(bufferSize);

            if (!SetupDiGetDeviceRegistryProperty(
                _deviceInfoSet,
                devData,
                property,
                out propertyRegDataType,
                propertyBuffer,
                bufferSize,
                out requiredSize))
            {
                Marshal.FreeHGlobal(propertyBuffer);
                int resultSetup = Marshal.GetLastWin32Error();
                return defaultValue;
            }
            else
            {
                // This part is a little tricky since we dont know the size of the property since it can
                // be a REG_MULTI_SZ(== string with . separators) or a REG_SZ(== string)
                // We will consider just the first value in case of REG_MULTI_SZ
                string propertyToBeReturned = Marshal.PtrToStringAuto(propertyBuffer);
                Marshal.FreeHGlobal(propertyBuffer);
                return propertyToBeReturned;
            }
        }

        /// <summary>
        /// Walks each present interface of deviceGuid by member index, starting at 0, until
        /// SetupDiEnumDeviceInterfaces returns false. It adds one entry for each interface whose
        /// port name is non-empty, in enumeration order.
        /// </summary>
        private static SerialDeviceInfo[] EnumSerialPortsInfo(Guid deviceGuid)
        {
            System.Collections.ArrayList resultList = new System.Collections.ArrayList();

            try
            {
                IntPtr _deviceInfoSet = SetupDiGetClassDevs(
                    ref deviceGuid,
                    0,
                    IntPtr.Zero,
                    DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);

                if (_deviceInfoSet.ToInt64() != INVALID_HANDLE_VALUE)
                {
                    bool next = true;

                    int i = 0;

                    while (next)
                    {
                        // A fresh object on each pass, so cbSize is set and nothing from the
                        // previous interface is carried over.
                        SP_DEVICE_INTERFACE_DATA interfaceData = new SP_DEVICE_INTERFACE_DATA();
                        next = SetupDiEnumDeviceInterfaces(
                           _deviceInfoSet,
                           null,
                           ref deviceGuid,
                           i,
                           interfaceData);

                        if (next)
                        {
                            SP_DEVINFO_DATA devData = new SP_DEVINFO_DATA();
                            Int32 size = 0;
                            // Called with no buffer and a size of 0 only for its side effect of
                            // filling devData with the device that owns the interface. With no
                            // buffer the call is expected to fail. If it succeeds, the
                            // Win32Exception is caught below, which ends this run with the entries
                            // gathered so far.
                            if (SetupDiGetDeviceInterfaceDetail(
                                _deviceInfoSet,
                                interfaceData,
                                IntPtr.Zero,
                                0,
                                ref size,
                                devData))
                            {
                                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                            }

                            string devDesc = GetProperty(
                                _deviceInfoSet,
                                devData,
                                SPDRP_FRIENDLYNAME,
                                "");
                            string portName = GetPortName(
                                _deviceInfoSet,
                                devData);

                            // Interfaces with no readable PortName are left out, so such a device
                            // never reaches the result.
                            if(portName != String.Empty) {
                                // Both fields are assigned before di is used, as C# requires for a
                                // struct local declared without new.
                                SerialDeviceInfo di;
                                di.FriendName = devDesc;
                                di.PortName = portName;
                                di = ProcessFriendName(di);
                                resultList.Add(di);
                            }

                        }
                        // Incremented after every call, including the one that ends the loop, so
                        // no index is tried twice.
                        i++;
                    }
                }
                SetupDiDestroyDeviceInfoList(_deviceInfoSet);
            }
            catch (Exception)
            {
            }
            // The catch above drops any exception, such as the Win32Exception thrown when the
            // detail call succeeds; the entries collected before it are still returned here.
            return (SerialDeviceInfo[])resultList.ToArray(typeof(SerialDeviceInfo));
        }

        /// <summary>
        /// Appends the port name in parentheses unless the friendly name already contains it,
        /// ignoring case. "USB Serial Device" with COM3 becomes "USB Serial Device (COM3)".
        /// "Communications Port (COM1)" with COM1 is unchanged. An empty name from GetProperty's
        /// default becomes " (COM3)".
        /// </summary>
        private static SerialDeviceInfo ProcessFriendName(SerialDeviceInfo info)
        {
            string friend = info.FriendName.ToLower();
            string port = info.PortName.ToLower();
            if (!friend.Contains(port))
            {
                info.FriendName = string.Format("{0} ({1})", info.FriendName, info.PortName);
            }
            return info;
        }

        /// <summary>
        /// COM port interfaces come first, then modem interfaces. Nothing removes a device listed
        /// under both classes, so such a device can appear twice.
        /// </summary>
        public static SerialDeviceInfo[] EnumAllSerialPortsInfo()
        {
            Guid comPortGuid = new Guid(GUID_DEVINTERFACE_COMPORT);
            SerialDeviceInfo[] comPorts = EnumSerialPortsInfo(comPortGuid);
            Guid modemGuid = new Guid(GUID_DEVINTERFACE_MODEM);
            SerialDeviceInfo[] modems = EnumSerialPortsInfo(modemGuid);
            System.Collections.ArrayList allPorts = new System.Collections.ArrayList();

            allPorts.AddRange(comPorts);
            allPorts.AddRange(modems);
                    
            return (SerialDeviceInfo[])allPorts.ToArray(typeof(SerialDeviceInfo));
        }

        /// <summary>
        /// Keeps only the port names, in the same order as EnumAllSerialPortsInfo.
        /// </summary>
        public static string[] EnumSerialPorts()
        {
            SerialDeviceInfo[] infos = EnumAllSerialPortsInfo();
            String[] result = new string[infos.Length];
            for (int i = 0; i < infos.Length; i++)
            {
                result[i] = infos[i].PortName;
            }
            return result;
        }
        #endregion
    }
    /// <summary>
    /// Value type that XmlSerializer writes and reads through its public fields when ListPorts
    /// crosses the process boundary. For entries built by EnumSerialPortsInfo, FriendName already
    /// includes the port name.
    /// </summary>
    public struct SerialDeviceInfo
    {
        public string FriendName;
        public string PortName; 
    }
}
