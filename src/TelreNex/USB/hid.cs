/*
 * Mirrors the Windows HID and SetupAPI structures passed through platform invoke to enumerate
 * device interfaces and read HID attributes and capabilities. Field order and types follow the
 * native layouts, because sequential layout marshals the fields in declaration order. The caller
 * must set the Size or cbSize field before each native call.
 */
using System.Runtime.InteropServices;

namespace TelreNex.USB
{
    internal struct HIDD_ATTRIBUTES
    {
        /// <summary>
        /// Must hold the byte size of this struct before it is passed to the native call, or the
        /// call rejects it.
        /// </summary>
        public UInt32 Size;

        public UInt16 VendorID;
        public UInt16 ProductID;
        /// <summary>
        /// Private but still marshalled, so the struct keeps its native length.
        /// </summary>
        private UInt16 VersionNumber;
    }

    public struct HIDP_CAPS
    {
        public UInt16 Usage;
        public UInt16 UsagePage;
        public UInt16 InputReportByteLength;
        public UInt16 OutputReportByteLength;
        public UInt16 FeatureReportByteLength;
        /// <summary>
        /// Marshalled inline as exactly 17 values so the counts after it land at their native
        /// offsets.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        public UInt16[] Reserved;
        public UInt16 NumberLinkCollectionNodes;
        public UInt16 NumberInputButtonCaps;
        public UInt16 NumberInputValueCaps;
        public UInt16 NumberInputDataIndices;
        public UInt16 NumberOutputButtonCaps;
        public UInt16 NumberOutputValueCaps;
        public UInt16 NumberOutputDataIndices;
        public UInt16 NumberFeatureButtonCaps;
        public UInt16 NumberFeatureValueCaps;
        public UInt16 NumberFeatureDataIndices;
    };
    public struct SP_DEVICE_INTERFACE_DATA
    {
        public UInt32 cbSize;
        public Guid InterfaceClassGuid;
        public UInt32 Flags;
        public IntPtr Reserved;
    }

    public struct SP_DEVINFO_DATA
    {
        public UInt32 cbSize;
        public Guid ClassGuid;
        public UInt32 DevInst;
        public IntPtr Reserved;
    }

    /// <summary>
    /// cbSize is the fixed part only (see HidHelpers); the path follows it in the same buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct SP_DEVICE_INTERFACE_DETAIL_DATA
    {
        public UInt32 cbSize;
        /// <summary>
        /// Inline character buffer of at most 256 characters, terminator included; CharSet.Auto
        /// makes these UTF-16 on Windows.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string DevicePath;
    }
}
