using System.Runtime.InteropServices;

// The native value types that Module works on, opaque and sized for the 32-bit layout that its
// byte offsets read.
namespace std
{
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	public struct _Lockit { }

	[StructLayout(LayoutKind.Sequential, Size = 1)]
	public struct a { }

	/// <summary>
	/// The string: the allocator at offset 0, the inline buffer or heap pointer at 4, the size at
	/// 20 and the capacity at 24.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 28)]
	public struct basic_string { }

	[StructLayout(LayoutKind.Sequential, Size = 1)]
	public struct _String_val { }

	[StructLayout(LayoutKind.Sequential, Size = 1)]
	public struct allocator { }

	[StructLayout(LayoutKind.Sequential, Size = 4)]
	public struct _Timevec { }

	[StructLayout(LayoutKind.Sequential, Size = 4)]
	public struct locale { }

	[StructLayout(LayoutKind.Sequential, Size = 1)]
	public struct _String_base { }
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
public struct SC_HANDLE__ { }

[StructLayout(LayoutKind.Sequential, Size = 16)]
public struct _s__ThrowInfo { }
