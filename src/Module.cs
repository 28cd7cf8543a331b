/*
 * Hosts a Windows service and, given a command-line switch, registers or removes it with the
 * Service Control Manager through direct advapi32 calls. Beside Main sit pointer-level helpers for
 * a narrow byte string with a fixed layout: a 16-byte inline buffer or a heap pointer at offset 4,
 * the length at offset 20 and the capacity at offset 24. A capacity of 15 means the inline buffer
 * is in use. The construct, assign and reset helpers all keep that rule so that StringPointer,
 * StringCStr and StringInside can find the text. Heap blocks come from malloc and go back through
 * free, and a few small helpers copy or move locale and time-vector handles.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.ServiceProcess;
using itcam;

partial class Module
{
    /// <summary>
    /// Used by Length and, through the single-pointer StringAssign and StringConstruct, to count
    /// the bytes before the terminating zero.
    /// </summary>
    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe uint strlen(sbyte* str);
    /// <summary>
    /// memmove rather than memcpy because StringAssign shifts text within a string's own buffer,
    /// where source and destination overlap.
    /// </summary>
    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe void* memmove(void* destination, void* source, uint count);
    [SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe void LockitRelease(std._Lockit* lockit);
    [SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SpecialName]
    public static extern unsafe std._Lockit* LockitAcquire(std._Lockit* lockit, int kind);
    [DllImport("msvcrt", EntryPoint = "free", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe void delete(void* block);
    [DllImport("msvcrt", EntryPoint = "malloc", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe void* @new(uint size);
    [DllImport("advapi32.dll")]
    [SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int DeleteService(SC_HANDLE__* hService);
    [DllImport("advapi32.dll")]
    [SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe SC_HANDLE__* OpenServiceW(SC_HANDLE__* hSCManager, ushort* lpServiceName, uint dwDesiredAccess);
    [DllImport("advapi32.dll")]
    [SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int CloseServiceHandle(SC_HANDLE__* hSCObject);
    [DllImport("advapi32.dll")]
    [SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe SC_HANDLE__* CreateServiceW(SC_HANDLE__* hSCManager, ushort* lpServiceName, ushort* lpDisplayName, uint dwDesiredAccess, uint dwServiceType, uint dwStartType, uint dwErrorControl, ushort* lpBinaryPathName, ushort* lpLoadOrderGroup, uint* lpdwTagId, ushort* lpDependencies, ushort* lpServiceStartName, ushort* lpPassword);
    /// <summary>
    /// Reports the code of the last failed Win32 call on this thread; later calls can replace it,
    /// so Main reads it before closing any handle.
    /// </summary>
    [DllImport("kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern uint GetLastError();
    [DllImport("advapi32.dll")]
    [SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe SC_HANDLE__* OpenSCManagerW(ushort* lpMachineName, ushort* lpDatabaseName, uint dwDesiredAccess);
    [SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int _wcsicmp(ushort* first, ushort* second);
    [SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe void StringThrowLength(std._String_base* self);
    [SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe void __CxxUnregisterExceptionObject(void* frame, int state);
    [SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe void _CxxThrowException(void* exceptionObject, _s__ThrowInfo* throwInfo);
    [SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int __CxxRegisterExceptionObject(void* exceptionPointers, void* frame);
    [SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern int __CxxQueryExceptionSize();
    [SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int __CxxDetectRethrow(void* exceptionPointers);
    [SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int __CxxExceptionFilter(void* exceptionPointers, void* type, int adjectives, void* buildObject);
    [SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe void StringThrowRange(std._String_base* self);
    [SuppressUnmanagedCodeSecurity]
    [PreserveSig]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern uint _wmainCRTStartup();
    public static unsafe void AssignChar(sbyte* _Left, sbyte* _Right)
    {
        *_Left = *_Right;
    }
    public static unsafe uint Length(sbyte* _First)
    {
        return strlen(_First);
    }
    public static unsafe sbyte* Move(sbyte* _First1, sbyte* _First2, uint _Count)
    {
        return (sbyte*)memmove(_First1, _First2, _Count);
    }
    [SpecialName]
    public static unsafe std.a* CopyTag(std.a* self, std.a* other)
    {
        // Nothing is copied from other; the pointer to self comes back unchanged.
        return self;
    }
    /// <summary>
    /// Moves the single int the time vector holds and zeroes it in _Right, so only self still
    /// carries the value.
    /// </summary>
    [SpecialName]
    public static unsafe std._Timevec* TimevecMoveConstruct(std._Timevec* self, std._Timevec* _Right)
    {
        *(int*)self = *(int*)_Right;
        *(int*)_Right = 0;
        return self;
    }
    /// <summary>
    /// Assigns by the same transfer as TimevecMoveConstruct, leaving 0 in _Right.
    /// </summary>
    public static unsafe std._Timevec* TimevecMoveAssign(std._Timevec* self, std._Timevec* _Right)
    {
        *(int*)self = *(int*)_Right;
        *(int*)_Right = 0;
        return self;
    }
    [SpecialName]
    public static unsafe std.locale* LocaleCopy(std.locale* self, std.locale* _Right)
    {
        // The first int of a locale is its implementation pointer; the copy shares it, so the
        // count is raised to account for the second holder.
        int implementation = *(int*)_Right;
        *(int*)self = implementation;
        LocaleImplIncrementReference(implementation);
        return self;
    }
    /// <summary>
    /// Raises the reference count of the shared locale implementation, the int after its vtable
    /// pointer, under the locale lock (kind 0).
    /// </summary>
    public static unsafe void LocaleImplIncrementReference(int implementation)
    {
        std._Lockit lockit;
        LockitAcquire(&lockit, 0);
        *(int*)(implementation + 4) += 1;
        // Released only after the increment, so the read and write of the count happen together
        // under the lock.
        LockitRelease(&lockit);
    }
    /// <summary>
    /// StringToHGlobalUni allocates unmanaged memory that the caller owns and must free with
    /// Marshal.FreeHGlobal. It produces UTF-16 on every system, which fits the ushort* return type.
    /// </summary>
    public static unsafe ushort* GetUnManagedString(string s)
    {
        return (ushort*)Marshal.StringToHGlobalUni(s).ToPointer();
    }
    [SpecialName]
    public static unsafe std.basic_string* StringConstruct(std.basic_string* self, std.basic_string* _Right)
    {
        *(uint*)((byte*)self + 24) = 15u;
        *(uint*)((byte*)self + 20) = 0u;
        *(sbyte*)((byte*)self + 4) = 0;
        // The three stores above put self into the empty inline state: capacity 15, length 0 and a
        // zero at offset 4. StringAssign then sees no heap block to free and no stale text in its
        // inside test. Offset 0 with a count of uint.MaxValue copies all of _Right.
        StringAssign(self, _Right, 0u, uint.MaxValue);
        return self;
    }
    [SpecialName]
    public static unsafe std.basic_string* StringConstruct(std.basic_string* self, sbyte* _Ptr)
    {
        *(uint*)((byte*)self + 24) = 15u;
        *(uint*)((byte*)self + 20) = 0u;
        *(sbyte*)((byte*)self + 4) = 0;
        // The length comes from strlen, so _Ptr must end in a zero byte; StringAssign writes the
        // terminator itself rather than copying it.
        StringAssign(self, _Ptr, strlen(_Ptr));
        return self;
    }
    public static unsafe void StringReset(std.basic_string* self)
    {
        // A capacity of 16 or more is the only sign that offset 4 holds a heap pointer; after the
        // reset the string is back in the inline state and can be reused.
        if (16u <= *(uint*)((byte*)self + 24))
        {
            delete(*(void**)((byte*)self + 4));
        }
        *(uint*)((byte*)self + 24) = 15u;
        *(uint*)((byte*)self + 20) = 0u;
        *(sbyte*)((byte*)self + 4) = 0;
    }
    public static unsafe uint StringSize(std.basic_string* self)
    {
        return *(uint*)((byte*)self + 20);
    }
    public static unsafe std.basic_string* StringAssign(std.basic_string* self, sbyte* _Ptr)
    {
        return StringAssign(self, _Ptr, strlen(_Ptr));
    }
    /// <summary>
    /// Assigns up to _Count characters of _Right from _Roff on; uint.MaxValue as the count takes
    /// the rest. When _Right is self, the kept part moves to the front of its own buffer.
    /// </summary>
    public static unsafe std.basic_string* StringAssign(std.basic_string* self, std.basic_string* _Right, uint _Roff, uint _Count)
    {
        uint size = StringSize(_Right);
        // An offset equal to the size passes and yields an empty string; only an offset past the
        // end reaches StringThrowRange.
        if (size < _Roff)
        {
            StringThrowRange((std._String_base*)self);
        }
        uint count = size - _Roff;
        // Clamping example: size 6, _Roff 2 and _Count uint.MaxValue give count 4, while _Count 3
        // gives 3.
        if (_Count < count)
        {
            count = _Count;
        }
        if (self != _Right)
        {
            return StringAssign(self, StringPointer(_Right) + _Roff, count);
        }
        sbyte* buffer = StringPointer(self);
        // Self-assignment keeps a substring in place: for "abcdef" with _Roff 2 and count 3, the
        // bytes "cde" shift to the front, the length becomes 3 and a zero follows. Capacity and
        // storage stay as they are.
        Move(buffer, buffer + _Roff, count);
        *(uint*)((byte*)self + 20) = count;
        *(buffer + count) = 0;
        return self;
    }
    /// <summary>
    /// Copies _Count bytes from _Ptr. Past the capacity the text moves to a new heap block of
    /// _Count characters, 16 or more, the capacity by which StringCStr and StringReset find it.
    /// </summary>
    public static unsafe std.basic_string* StringAssign(std.basic_string* self, sbyte* _Ptr, uint _Count)
    {
        // A source inside self's own text could be freed or overwritten by the copy below, so it
        // becomes an offset and takes the self-assignment path. For example, a buffer at B and
        // _Ptr at B+2 give offset 2.
        if (StringInside(self, _Ptr))
        {
            return StringAssign(self, self, (uint)(_Ptr - StringPointer(self)), _Count);
        }
        if (StringMaxSize(self) < _Count)
        {
            StringThrowLength((std._String_base*)self);
        }
        uint capacity = *(uint*)((byte*)self + 24);
        if (capacity < _Count)
        {
            // One byte more than _Count leaves room for the terminator.
            sbyte* ptr = AllocatorAllocate((std.allocator*)self, _Count + 1u);
            if (16u <= capacity)
            {
                // An inline buffer is part of self and is never freed; _Ptr is known to lie
                // outside self's text, so freeing the old block before the copy does not lose the
                // source.
                AllocatorDeallocate((std.allocator*)self, *(sbyte**)((byte*)self + 4), capacity + 1u);
            }
            *(sbyte**)((byte*)self + 4) = ptr;
            *(uint*)((byte*)self + 24) = _Count;
        }
        sbyte* buffer = StringPointer(self);
        // Growth happens only when needed: a string shrinking to 3 characters keeps its larger
        // block and capacity.
        Move(buffer, _Ptr, _Count);
        *(uint*)((byte*)self + 20) = _Count;
        *(buffer + _Count) = 0;
        return self;
    }
    public static unsafe sbyte* StringCStr(std.basic_string* self)
    {
        sbyte* buffer;
        // Same buffer choice as StringPointer: capacity 15 means the text is inline at offset 4,
        // while 16 or more means offset 4 holds a pointer to it.
        if (16u <= *(uint*)((byte*)self + 24))
        {
            buffer = *(sbyte**)((byte*)self + 4);
        }
        else
        {
            buffer = (sbyte*)((byte*)self + 4);
        }
        return buffer;
    }
    [SpecialName]
    public static unsafe std._String_val* ConstructFromAllocator(std._String_val* self, std.allocator* _Al)
    {
        return self;
    }
    [SpecialName]
    public static unsafe std.allocator* AllocatorConstruct(std.allocator* self)
    {
        return self;
    }
    [SpecialName]
    public static unsafe std.allocator* AllocatorConstruct(std.allocator* self, std.allocator* other)
    {
        return self;
    }
    public static unsafe sbyte* StringPointer(std.basic_string* self)
    {
        sbyte* buffer;
        if (16u <= *(uint*)((byte*)self + 24))
        {
            buffer = *(sbyte**)((byte*)self + 4);
        }
        else
        {
            buffer = (sbyte*)((byte*)self + 4);
        }
        return buffer;
    }
    public static unsafe void AllocatorDeallocate(std.allocator* self, sbyte* _Ptr, uint count)
    {
        // The count is not used; free needs only the pointer.
        delete(_Ptr);
    }
    public static unsafe uint StringMaxSize(std.basic_string* self)
    {
        // One below uint.MaxValue, so a count at this limit plus the terminator byte still fits in
        // a uint when StringAssign allocates _Count + 1.
        return 4294967294u;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public static unsafe bool StringInside(std.basic_string* self, sbyte* _Ptr)
    {
        uint capacity = *(uint*)((byte*)self + 24);
        sbyte* ptr;
        if (16u <= capacity)
        {
            ptr = *(sbyte**)((byte*)self + 4);
        }
        else
        {
            ptr = (sbyte*)((byte*)self + 4);
        }
        // The range is half-open over the used length, not the capacity: with length 5 and a
        // buffer at B, B+4 is inside, while B+5, where the terminator sits, is not.
        if (!(_Ptr < ptr))
        {
            sbyte* ptr2;
            if (16u <= capacity)
            {
                ptr2 = *(sbyte**)((byte*)self + 4);
            }
            else
            {
                ptr2 = (sbyte*)((byte*)self + 4);
            }
            if (!(ptr2 + *(uint*)((byte*)self + 20) <= _Ptr))
            {
                return true;
            }
        }
        return false;
    }
    public static unsafe sbyte* AllocatorAllocate(std.allocator* self, uint _Count)
    {
        return (sbyte*)@new(_Count);
    }
    public static unsafe uint AllocatorMaxSize(std.allocator* self)
    {
        return uint.MaxValue;
    }
    /// <summary>
    /// The hint is not used; the block comes straight from malloc.
    /// </summary>
    public static unsafe sbyte* Allocate(uint _Count, sbyte* hint)
    {
        return (sbyte*)@new(_Count);
    }
    /// <summary>
    /// With no argument runs the service; -install and -uninstall register and remove it through
    /// the Service Control Manager, and a failed call prints its GetLastError code.
    /// </summary>
    public static unsafe int Main(string[] args)
    {
        // ServiceBase.Run hands the process to the Service Control Manager and returns only once
        // the service has stopped, so 0 is returned after shutdown.
        if (args.Length == 0)
        {
            ServiceBase.Run(new itcamWinService());
            return 0;
        }
        // Only args[0] is read, and it is compared without regard to case, so "-INSTALL" also
        // matches; any other word prints the usage and exits with 1.
        bool install = string.Equals(args[0], "-install", StringComparison.OrdinalIgnoreCase);
        if (!install && !string.Equals(args[0], "-uninstall", StringComparison.OrdinalIgnoreCase))
        {
            Console.Error.WriteLine("Usage: itcamWinService.exe [-install | -uninstall]");
            return 1;
        }
        // Both strings are unmanaged UTF-16 copies for the W functions, and both are freed near
        // the end, since no return comes between here and there.
        ushort* name = GetUnManagedString("itcamWinService");
        // The running assembly's own file becomes the binary path that the service is registered
        // with.
        ushort* path = GetUnManagedString(typeof(Module).Assembly.Location);
        // SC_MANAGER_ALL_ACCESS
        SC_HANDLE__* manager = OpenSCManagerW(null, null, 0xF003Fu);
        SC_HANDLE__* service = null;
        // When the manager cannot be opened, service stays null and the error read below comes
        // from OpenSCManagerW.
        if (manager != null)
        {
            // SERVICE_ALL_ACCESS, SERVICE_WIN32_OWN_PROCESS, SERVICE_DEMAND_START and
            // SERVICE_ERROR_NORMAL; or DELETE to remove it.
            service = install
                ? CreateServiceW(manager, name, name, 0xF01FFu, 0x10u, 3u, 1u, path, null, null, null, null, null)
                : OpenServiceW(manager, name, 0x10000u);
        }
        uint error = 0u;
        // The short-circuit keeps DeleteService from running when the service could not be opened;
        // on install, a non-null handle alone means success. GetLastError is read here, before the
        // CloseServiceHandle calls can change it.
        if (service == null || (!install && DeleteService(service) == 0))
        {
            error = GetLastError();
        }
        if (service != null)
        {
            // The service handle is closed before the manager handle it was opened through.
            CloseServiceHandle(service);
        }
        if (manager != null)
        {
            CloseServiceHandle(manager);
        }
        Marshal.FreeHGlobal((IntPtr)name);
        Marshal.FreeHGlobal((IntPtr)path);
        // On failure the Win32 code goes to standard error with exit code 1, while success prints
        // a message and exits with 0.
        if (error != 0u)
        {
            Console.Error.WriteLine(args[0] + " failed with error " + error);
            return 1;
        }
        Console.WriteLine(install ? "itcamWinService installed." : "itcamWinService uninstalled.");
        return 0;
    }
}
