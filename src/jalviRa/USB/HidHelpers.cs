/*
 * Finds HID devices through SetupAPI and opens them by vendor and product ID. OpenDevice walks the
 * present HID interfaces one index at a time via FindHIDDevice. It briefly opens each path to read
 * its attributes and counts matches until the requested instance is reached, then reopens that
 * path for overlapped I/O. GetHidDiagnostics repeats the same walk to build a text report, and
 * ReadDeviceCaps queries an already open handle.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using TelreNex.USB;

namespace jalviRa.USB
{
    static class HidHelpers
    {
        /// <summary>
        /// Builds a device information set of HID interfaces, which callers must free with
        /// CloseDeviceInfo. Passing false adds DIGCF_PRESENT, limiting the set to devices attached
        /// now; both callers here pass false.
        /// </summary>
        private static IntPtr OpenDeviceInfo(bool bIncludeNonPresent)
        {
            HidApi.HidD_GetHidGuid(out var g);

            UInt32 nFlags = HidApi.DIGCF_DEVICEINTERFACE;
            if (!bIncludeNonPresent)
                nFlags |= HidApi.DIGCF_PRESENT;

            IntPtr DeviceInfoSet = HidApi.SetupDiGetClassDevs(ref g, null, IntPtr.Zero, nFlags);
            // SetupDiGetClassDevs returns INVALID_HANDLE_VALUE (-1) on failure.
            if (DeviceInfoSet == new IntPtr(-1))
                throw new DeviceCommsException("Couldn't open USB device tree", new Win32Exception(Marshal.GetLastWin32Error()));
            else
                return DeviceInfoSet;
        }

        /// <summary>
        /// Frees a set from OpenDeviceInfo; the call's result is not checked.
        /// </summary>
        internal static void CloseDeviceInfo(IntPtr hDeviceInfo)
        {
            HidApi.SetupDiDestroyDeviceInfoList(hDeviceInfo);
        }

        /// <summary>
        /// Returns false only when no interface exists at deviceIndex, which ends the caller's
        /// loop. If the interface exists but its detail cannot be read, it still returns true with
        /// an empty path, so the caller skips that index and moves on to the next.
        /// </summary>
        private static bool FindHIDDevice(IntPtr hDeviceInfo, int deviceIndex, out string devicePath, out SP_DEVINFO_DATA devInfoData, StringBuilder diagnostics)
        {
            HidApi.HidD_GetHidGuid(out var hidGuid);

            var devInterfaceData = new SP_DEVICE_INTERFACE_DATA();
            devInterfaceData.cbSize = (UInt32)Marshal.SizeOf(devInterfaceData);
            if (HidApi.SetupDiEnumDeviceInterfaces(hDeviceInfo, IntPtr.Zero, ref hidGuid, (uint)deviceIndex, out devInterfaceData))
            {
                devInfoData = new SP_DEVINFO_DATA();
                devInfoData.cbSize = (uint)Marshal.SizeOf(devInfoData);

                uint nRequiredSize;
                SP_DEVICE_INTERFACE_DETAIL_DATA detailData = new SP_DEVICE_INTERFACE_DETAIL_DATA();
                // SetupAPI expects cbSize to be the native size of the structure's fixed header,
                // not the managed struct's size. That is 8 in a 64-bit process, and 4 plus one
                // character in a 32-bit one (6 with 2-byte characters).
                if (Environment.Is64BitProcess == true)
                    detailData.cbSize = 8;
                else
                    detailData.cbSize = (uint)(4 + Marshal.SystemDefaultCharSize);

                if (!HidApi.SetupDiGetDeviceInterfaceDetail(hDeviceInfo, ref devInterfaceData,
                     ref detailData, 256, out nRequiredSize, ref devInfoData))
                {
                    var error = Marshal.GetLastWin32Error();
                    diagnostics.AppendLine($"Device {deviceIndex}: SetupDiGetDeviceInterfaceDetail failed ({error}), skipping to next");
                    devicePath = "";
                    return true;
                }
                else
                    devicePath = detailData.DevicePath;

                return true;
            }
            else
            {
                devicePath = "";
                devInfoData = new SP_DEVINFO_DATA();
                return false;
            }
        }

        /// <summary>
        /// Opens the path without sharing, only long enough to read its attributes, and closes it
        /// in every case. A failure to open or to read the attributes counts as a non-match rather
        /// than an error, and each outcome is logged.
        /// </summary>
        private static bool DeviceHasSpecifiedVidPid(string devicePath, ushort vendorId, ushort productId, StringBuilder diagnostics)
        {
            var hDevice = HidApi.CreateFile(devicePath,
                FileAccess.ReadWrite, FileShare.None, 0, FileMode.Open,
                FileOptions.None, IntPtr.Zero);
            if (hDevice.IsInvalid)
            {
                diagnostics.AppendLine($"Device {devicePath} - can't open for VID/PID check");
                return false;
            }
            diagnostics.AppendLine($"Device {devicePath} - Opened for VID/PID check");

            try
            {
                var attributes = new HIDD_ATTRIBUTES();
                attributes.Size = (uint)Marshal.SizeOf(attributes);

                if (!HidApi.HidD_GetAttributes(hDevice, ref attributes))
                {
                    diagnostics.AppendLine($"Device {devicePath} - opened but can't read device attributes 0x{Marshal.GetLastWin32Error():x}");
                    return false;
                }

                diagnostics.AppendLine($"Device {devicePath} - Opened VID 0x{attributes.VendorID:X04}, PID 0x{attributes.ProductID:X04}");

                if (attributes.VendorID == vendorId && attributes.ProductID == productId)
                {
                    diagnostics.AppendLine($"Device {devicePath} - Matched VID/PID");
                    return true;
                }
                diagnostics.AppendLine($"Device {devicePath} - Non-matching VID/PID - ignoring");
                return false;
            }
            finally
            {
                hDevice.Close();
            }
        }

        /// <summary>
        /// Does the same open-and-read as the VID/PID check, but returns a line of text for the
        /// diagnostics report instead of a verdict.
        /// </summary>
        private static string GetDeviceIdInfo(string devicePath)
        {
            var hDevice = HidApi.CreateFile(devicePath,
                FileAccess.ReadWrite, FileShare.None, 0, FileMode.Open,
                FileOptions.None, IntPtr.Zero);
            if (hDevice.IsInvalid)
                return "Can't be opened";

            try
            {
                var attributes = new HIDD_ATTRIBUTES();
                attributes.Size = (uint)Marshal.SizeOf(attributes);

                if (!HidApi.HidD_GetAttributes(hDevice, ref attributes))
                    return "Can't do GetAttributes";

                // IDs print as four uppercase hex digits, so 0xa3 prints as 0x00A3.
                return $"VendorID: 0x{attributes.VendorID:X4}, ProductID: 0x{attributes.ProductID:X4}";
            }
            finally
            {
                hDevice.Close();
            }
        }

        /// <summary>
        /// iInstance is 1-based: 1 returns the first matching device and 2 the second, while 0 or a
        /// negative value never matches. Returns null when too few devices match or the final open
        /// fails; an exception from OpenDeviceInfo propagates. The caller owns the returned handle.
        /// </summary>
        internal static SafeFileHandle? OpenDevice(ushort vendorId, ushort productId, int iInstance, StringBuilder diagnostics)
        {
            int foundDevices = 0;
            SafeFileHandle? result = null;

            var hDeviceInfo = OpenDeviceInfo(false);

            try
            {
                int i = 0;
                string devicePath;
                var deviceFound = false;
                // i++ advances the index even for skipped entries, so each interface is visited
                // once, in order.
                while (FindHIDDevice(hDeviceInfo, i++, out devicePath, out var devData, diagnostics))
                {
                    if (String.IsNullOrEmpty(devicePath))
                    {
                        diagnostics.AppendLine("Skipping blank device path");
                        continue;
                    }
                    diagnostics.AppendLine("Found device path " + devicePath);
                    if (!DeviceHasSpecifiedVidPid(devicePath, vendorId, productId, diagnostics))
                        continue;
                    else
                    {
                        // The count is raised before the comparison, which makes iInstance
                        // 1-based. With iInstance 2, the first match sets foundDevices to 1 and
                        // continues; the second sets it to 2 and breaks.
                        foundDevices++;
                        diagnostics.AppendLine($"Device {foundDevices} has vid 0x{vendorId:X}, pid 0x{productId:X}");
                        if (iInstance == foundDevices)
                        {
                            deviceFound = true;
                            break;
                        }
                    }
                }
                // After the break, devicePath still holds the matched path, which is reopened
                // below.
                if (!deviceFound)
                    return null;
                // FileOptions.Asynchronous opens the handle for overlapped I/O, which the ReadFile
                // and WriteFile calls with NativeOverlapped in UsbBootloaderInterface depend on.
                result = HidApi.CreateFile(devicePath,
                        FileAccess.ReadWrite, FileShare.None, 0, FileMode.Open,
                        FileOptions.Asynchronous, IntPtr.Zero);
                if (result.IsInvalid)
                {
                    diagnostics.AppendLine($"Failed to open {devicePath}, error 0x{Marshal.GetLastWin32Error():x8}");
                    return null;
                }
                diagnostics.AppendLine($"Opened {devicePath} OK");

            }
            finally
            {
                // Runs on every exit, including the early null returns and exceptions raised while
                // probing devices.
                CloseDeviceInfo(hDeviceInfo);
            }

            return result;
        }

        /// <summary>
        /// The preparsed data is fetched, used for HidP_GetCaps, and freed even when that call
        /// fails. Either failure throws DeviceCommsException carrying the last Win32 error.
        /// </summary>
        internal static void ReadDeviceCaps(SafeFileHandle hDevice, out HIDP_CAPS hidCaps)
        {


            if (!HidApi.HidD_GetPreparsedData(hDevice, out IntPtr PreparsedData))
                throw new DeviceCommsException("Failed to get preparsed data", new Win32Exception(Marshal.GetLastWin32Error()));

            try
            {
                if (!HidApi.HidP_GetCaps(PreparsedData, out hidCaps))
                    throw new DeviceCommsException("Failed to devcaps", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            finally
            {
                HidApi.HidD_FreePreparsedData(PreparsedData);
            }
        }

        /// <summary>
        /// Builds a standalone report and does not use any caller's diagnostics buffer. It checks
        /// at most 1000 interface indices and stops at the first index where enumeration fails. A
        /// failure to read a device's detail is noted, and the scan continues.
        /// </summary>
        public static string GetHidDiagnostics()
        {
            var result = new StringBuilder();
            HidApi.HidD_GetHidGuid(out var hidGuid);


            var hDeviceInfo = OpenDeviceInfo(false);
            try
            {
                result.AppendLine("HidGuid " + hidGuid);

                for (int i = 0; i < 1000; i++)
                {
                    result.AppendLine($"Checking device index {i}");
                    var devInterfaceData = new SP_DEVICE_INTERFACE_DATA();
                    devInterfaceData.cbSize = (UInt32)Marshal.SizeOf(devInterfaceData);
                    if (HidApi.SetupDiEnumDeviceInterfaces(hDeviceInfo, IntPtr.Zero, ref hidGuid, (uint)i, out devInterfaceData))
                    {

                        uint nRequiredSize;
                        var devInfoData = new SP_DEVINFO_DATA();
                        devInfoData.cbSize = (uint)Marshal.SizeOf(devInfoData);
                        var detailData = new SP_DEVICE_INTERFACE_DETAIL_DATA();
                        if (Environment.Is64BitProcess)
                            detailData.cbSize = 8;
                        else
                            detailData.cbSize = (uint)(4 + Marshal.SystemDefaultCharSize);
                        if (!HidApi.SetupDiGetDeviceInterfaceDetail(hDeviceInfo, ref devInterfaceData,
                             ref detailData, 256, out nRequiredSize, ref devInfoData))
                        {
                            result.AppendLine($"Device {i}: SetupDiGetDeviceInterfaceDetail failed");
                        }
                        else
                        {
                            result.AppendLine($"Device {i}: found device with path '{detailData.DevicePath}'");
                            // Each listed device is opened briefly to read its IDs; if it cannot
                            // be opened, the line reads 'Can't be opened'.
                            result.AppendLine($"Device {i}: {GetDeviceIdInfo(detailData.DevicePath)}");
                        }
                    }
                    else
                    {
                        result.AppendLine($"Device {i}: SetupDiEnumDeviceInterfaces failed - completing scan");
                        break;
                    }
                }
            }
            finally
            {
                CloseDeviceInfo(hDeviceInfo);
            }

            return result.ToString();
        }
    }
}
