/*
 * Declares the managed layouts of three native structures for a recording interface: one passed
 * when opening a recording, one reporting its progress, and a timestamp. Each uses sequential
 * layout with 8-byte packing so that field order and alignment match the native side, and none
 * carries methods.
 */
using System;
using System.Runtime.InteropServices;

namespace MicroscopeCommon.Services.Hardware
{
    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    public struct DCAMREC_OPEN
    {
        [MarshalAs(UnmanagedType.U4)]
        public Int32 size;
        [MarshalAs(UnmanagedType.U4)]
        public Int32 reserved;
        /// <summary>
        /// Pointer-sized, so it takes 4 bytes in a 32-bit process and 8 in a 64-bit one, which
        /// moves the offsets of later fields.
        /// </summary>
        [MarshalAs(UnmanagedType.SysInt)]
        public IntPtr hrec;
        /// <summary>
        /// With CharSet.Unicode set on the struct, each string field marshals as a pointer to a
        /// null-terminated UTF-16 string.
        /// </summary>
        public String path;
        public String ext;
        public Int32 maxframepersession;
        public Int32 userdatasize;
        public Int32 userdatasize_session;
        public Int32 userdatasize_file;
        public Int32 usertextsize;
        public Int32 usertextsize_session;
        public Int32 usertextsize_file;
    };

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct DCAMREC_STATUS
    {
        [MarshalAs(UnmanagedType.U4)]
        public Int32 size;
        [MarshalAs(UnmanagedType.I4)]
        public Int32 currentsession_index;
        [MarshalAs(UnmanagedType.I4)]
        public Int32 maxframecount_per_session;
        [MarshalAs(UnmanagedType.I4)]
        public Int32 currentframe_index;
        [MarshalAs(UnmanagedType.I4)]
        public Int32 missingframe_count;
        [MarshalAs(UnmanagedType.I4)]
        public Int32 flags;
        [MarshalAs(UnmanagedType.I4)]
        public Int32 totalframecount;
        [MarshalAs(UnmanagedType.I4)]
        public Int32 reserved;
    };

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct DCAM_TIMESTAMP
    {
        /// <summary>
        /// second
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public UInt32 sec;
        /// <summary>
        /// microseconds
        /// </summary>
        [MarshalAs(UnmanagedType.I4)]
        public Int32 microsec;
    };
}
