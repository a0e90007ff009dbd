// Stand-in for jalviRa.USB.HidApi, the Windows HID, setup and file API, compiled in its place when
// the build is not on Windows. It enumerates the one simulated tortaRo unit of StandInUsb and
// carries its 64-byte reports with Windows' overlapped semantics.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using TelreNex.USB;

namespace jalviRa.USB
{
    internal static class HidApi
    {
        public const UInt32 DIGCF_PRESENT = 0x02;
        public const UInt32 DIGCF_DEVICEINTERFACE = 0x10;
        public const int ERROR_IO_PENDING = 997;
        internal const int ERROR_INVALID_HANDLE = 6;
        private const int ERROR_FILE_NOT_FOUND = 2;
        internal const int ERROR_DEVICE_NOT_CONNECTED = 1167;
        private const int ERROR_NOT_FOUND = 1168;
        private const int ERROR_OPERATION_ABORTED = 995;

        private static readonly Guid _hidGuid = new Guid("4d1e55b2-f16f-11cf-88cb-001111000030");
        private static readonly MethodInfo? _setLastWin32Error =
            typeof(Marshal).GetMethod("SetLastWin32Error", BindingFlags.NonPublic | BindingFlags.Static);

        private static void SetLastError(int error) => _setLastWin32Error?.Invoke(null, [error]);

        public static void HidD_GetHidGuid(out Guid hidGuid) => hidGuid = _hidGuid;

        public static IntPtr SetupDiGetClassDevs(ref Guid classGuid, string? enumerator, IntPtr hwndParent, UInt32 flags)
        {
            return new IntPtr(0x1000);
        }

        public static bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, IntPtr deviceInfoData, ref Guid interfaceClassGuid,
            UInt32 memberIndex, out SP_DEVICE_INTERFACE_DATA deviceInterfaceData)
        {
            deviceInterfaceData = new SP_DEVICE_INTERFACE_DATA { InterfaceClassGuid = interfaceClassGuid, Reserved = new IntPtr(memberIndex) };
            return memberIndex == 0 && StandInUsb.Unit is not null;
        }

        public static bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData,
            ref SP_DEVICE_INTERFACE_DETAIL_DATA deviceInterfaceDetailData, UInt32 deviceInterfaceDetailDataSize,
            out UInt32 requiredSize, ref SP_DEVINFO_DATA deviceInfoData)
        {
            var unit = StandInUsb.Unit;
            requiredSize = 0;
            if (unit is null)
            {
                SetLastError(ERROR_DEVICE_NOT_CONNECTED);
                return false;
            }
            deviceInterfaceDetailData.DevicePath = unit.DevicePath;
            requiredSize = (UInt32)(deviceInterfaceDetailData.cbSize + 2 * unit.DevicePath.Length + 2);
            return true;
        }

        public static bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet) => true;

        public static SafeFileHandle CreateFile(string fileName, FileAccess desiredAccess, FileShare shareMode, int securityAttributes,
            FileMode creationDisposition, FileOptions flagsAndAttributes, IntPtr templateFile)
        {
            var unit = StandInUsb.Unit;
            if (unit is null || unit.DevicePath != fileName)
            {
                SetLastError(ERROR_FILE_NOT_FOUND);
                return new SafeFileHandle(new IntPtr(-1), false);
            }
            return unit.Open();
        }

        public static bool HidD_GetAttributes(SafeFileHandle hidDeviceObject, ref HIDD_ATTRIBUTES attributes)
        {
            var unit = StandInUsb.UnitOf(hidDeviceObject);
            if (unit is null)
            {
                SetLastError(ERROR_INVALID_HANDLE);
                return false;
            }
            attributes.VendorID = 0x1125;
            attributes.ProductID = unit.ProductId;
            return true;
        }

        public static bool HidD_GetPreparsedData(SafeFileHandle hidDeviceObject, out IntPtr preparsedData)
        {
            preparsedData = hidDeviceObject.DangerousGetHandle();
            if (StandInUsb.UnitOf(hidDeviceObject) is not null)
                return true;
            SetLastError(ERROR_INVALID_HANDLE);
            return false;
        }

        public static bool HidP_GetCaps(IntPtr preparsedData, out HIDP_CAPS capabilities)
        {
            // One report of 64 bytes each way, plus the report id in front.
            capabilities = new HIDP_CAPS { InputReportByteLength = 65, OutputReportByteLength = 65, Reserved = new UInt16[17] };
            return true;
        }

        public static bool HidD_FreePreparsedData(IntPtr preparsedData) => true;

        public static bool ReadFile(SafeFileHandle file, byte[] buffer, int numberOfBytesToRead, IntPtr numberOfBytesRead,
            ref NativeOverlapped overlapped)
        {
            var error = StandInUsb.Read(file, buffer, overlapped.EventHandle, out var completed);
            SetLastError(error);
            return completed;
        }

        public static bool WriteFile(SafeFileHandle file, byte[] buffer, int numberOfBytesToWrite, IntPtr numberOfBytesWritten,
            ref NativeOverlapped overlapped)
        {
            var error = StandInUsb.Write(file, buffer, numberOfBytesToWrite);
            SetLastError(error);
            if (error != 0)
                return false;
            StandInUsb.Signal(overlapped.EventHandle);
            return true;
        }

        public static bool CancelIoEx(SafeFileHandle file, ref NativeOverlapped overlapped)
        {
            if (StandInUsb.Cancel(file, overlapped.EventHandle))
                return true;
            SetLastError(ERROR_NOT_FOUND);
            return false;
        }

        /// <summary>
        /// Always waits, as its callers ask; an aborted read fails with ERROR_OPERATION_ABORTED.
        /// </summary>
        public static bool GetOverlappedResult(SafeFileHandle file, ref NativeOverlapped overlapped, out int numberOfBytesTransferred,
            bool wait)
        {
            var completed = StandInUsb.WaitForCompletion(overlapped.EventHandle);
            numberOfBytesTransferred = completed ? 65 : 0;
            if (!completed)
                SetLastError(ERROR_OPERATION_ABORTED);
            return completed;
        }
    }
}
