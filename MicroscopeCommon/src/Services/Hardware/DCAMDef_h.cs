/*
 * Managed copies of two native structures for interop. Sequential layout keeps the declared field
 * order; with Pack 8 on 64-bit, buffer sits at offset 8 and buffercount at offset 16.
 */
using System;
using System.Runtime.InteropServices;

namespace MicroscopeCommon.Services.Hardware {
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
	public struct DCAMBUF_ATTACH {
		public Int32 size;
		public Int32 iKind;
		public IntPtr buffer;
		public Int32 buffercount;
	}
	
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
	public struct DCAMDEV_CAPABILITY {
		public Int32 size;
		public Int32 reserved;
		public Int32 capflag;
		public Int32 reserved2;
	}
}
