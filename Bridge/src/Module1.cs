/*
 * Module1 holds the native runtime bindings and glue code for a bridge between native EwsBridge
 * callers and a NorreFen.EwsManager reached through an EwsProxy. hu allocates an EwsProxy and
 * stores its pointer in the bridge's first field. hw through ie read that field back, pass each
 * std.basic_string through marshal_as_String, and call the matching EwsProxy_ function. hv
 * destroys and frees the proxy, so hu must run first and hv last. Managed objects reachable from
 * native memory are kept as 32-bit GCHandle values, which the gcroot_ helpers create, read,
 * retarget and free. The rest tracks module lifetime through DomainCount, Initialized,
 * Uninitialized, the _lock reference count and the exit-table fields.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

internal partial class Module1 {
    /// <summary>
    /// FixedAddressValueType keeps each of these static value-type fields at one address for the
    /// life of the domain, so a pointer taken to any of them stays valid.
    /// </summary>
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress fp;
    /// <summary>
    /// DomainUnload sets this to 1 with Interlocked.Exchange, and only the caller that sees the old
    /// value 0 goes on to uninitialize. mq puts it back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int Uninitialized;
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress fs;
    /// <summary>
    /// While this is 0, DomainUnload does nothing at all. mp resets it to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int Initialized;
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress fy;
    [FixedAddressValueType]
    internal static bool ga;
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress gb;
    /// <summary>
    /// _initatexit_app_domain sets this equal to __onexitbegin_app_domain, so both hold the same
    /// encoded pointer and the table starts out empty.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitend_app_domain;
    /// <summary>
    /// Holds a GCHandle value as a raw pointer, or null when no lock object exists. _lock_handle
    /// turns it back into a GCHandle.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void* _lock;
    /// <summary>
    /// Counts _lock_AddRef calls that have not yet been matched by _lock_RemoveRef.
    /// </summary>
    [FixedAddressValueType]
    internal static int _lock_ref_count;
    /// <summary>
    /// 32 entries fit in the 128-byte block from AllocHGlobal, because each entry is a 4-byte
    /// pointer (128 / 4 = 32).
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;
    /// <summary>
    /// Stores the result of EncodePointer applied to the AllocHGlobal block, not the raw address.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitbegin_app_domain;

    /// <summary>
    /// KERNEL32 DecodePointer reverses EncodePointer, turning an encoded value back into the
    /// original pointer.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint="DecodePointer")]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* DecodePointer(void* _Ptr);

    /// <summary>
    /// _initatexit_m and _initatexit_app_domain pass their AllocHGlobal block through this before
    /// storing it in the begin and end fields.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint="EncodePointer")]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* EncodePointer(void* _Ptr);

    /// <summary>
    /// The UCRT routine ends the process and does not return. Code after each call in _Allocate and
    /// _Deallocate can therefore assume that the preceding check passed.
    /// </summary>
    [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_invalid_parameter_noinfo_noreturn", SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _invalid_parameter_noinfo_noreturn();

    /// <summary>
    /// These vcruntime140 entry points belong to the C++ exception machinery. All of them bind by
    /// name with the Cdecl convention except _CxxThrowException, which uses StdCall.
    /// </summary>
    [DllImport("vcruntime140.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "__CxxQueryExceptionSize", SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxQueryExceptionSize();

    [DllImport("vcruntime140.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "_CxxThrowException", SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

    [DllImport("vcruntime140.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "__CxxDetectRethrow", SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __CxxDetectRethrow(void* p0);

    [DllImport("vcruntime140.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "__CxxUnregisterExceptionObject", SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);

    [DllImport("vcruntime140.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "__CxxExceptionFilter", SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    /// <summary>
    /// Both delete overloads bind to libc free. hu and hv use the two-argument form with 232, and
    /// _Deallocate uses the one-argument form.
    /// </summary>
    [DllImport("libc", CallingConvention = CallingConvention.Cdecl, EntryPoint = "free")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void delete(void* p0, uint p1);

    [DllImport("libc", CallingConvention = CallingConvention.Cdecl, EntryPoint = "free")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void delete(void* p0);

    /// <summary>
    /// These two vcruntime140 helpers copy and release the message data held by a std::exception.
    /// </summary>
    [DllImport("vcruntime140.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "__std_exception_copy", SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void __std_exception_copy(__std_exception_data* p0, __std_exception_data* p1);

    /// <summary>
    /// These msvcp140 helpers throw std::length_error and std::out_of_range. Their mangled names
    /// take a single const char pointer, matching the sbyte* parameter.
    /// </summary>
    [DllImport("msvcp140.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?_Xlength_error@std@@YAXPBD@Z", SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void _Xlength_error(sbyte* p0);

    [DllImport("msvcp140.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?_Xout_of_range@std@@YAXPBD@Z", SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void _Xout_of_range(sbyte* p0);

    /// <summary>
    /// Throws std::bad_alloc from the C++ library. _Allocate calls it whenever a size computation
    /// would overflow 32 bits.
    /// </summary>
    [DllImport("msvcp140.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?_Xbad_alloc@std@@YAXXZ", SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _Xbad_alloc();

    /// <summary>
    /// Bound to libc malloc, which returns null when it cannot allocate. _Allocate and hu both test
    /// for that null.
    /// </summary>
    [DllImport("libc", CallingConvention = CallingConvention.Cdecl, EntryPoint = "malloc")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* @new(uint p0);

    [DllImport("vcruntime140.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "__CxxRegisterExceptionObject", SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);

    /// <summary>
    /// Bound to libc memmove, which copies p2 bytes and handles overlapping source and destination
    /// ranges.
    /// </summary>
    [DllImport("libc", CallingConvention = CallingConvention.Cdecl, EntryPoint = "memmove", SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* memmove(void* p0, void* p1, uint p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void of(void* p0, uint p1);

    [DllImport("vcruntime140.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "__std_exception_destroy", SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void __std_exception_destroy(__std_exception_data* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* _getFiberPtrId();

    /// <summary>
    /// The CRT _cexit runs the registered exit handlers without ending the process.
    /// UninitializeDefaultDomain calls it only when InitializedNativeFromCCTOR is set.
    /// </summary>
    [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_cexit", SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _cexit();

    /// <summary>
    /// KERNEL32 Sleep suspends the calling thread for p0 milliseconds.
    /// </summary>
    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "Sleep", SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(uint p0);

    /// <summary>
    /// libc abort ends the process abnormally without running exit handlers.
    /// </summary>
    [DllImport("libc", CallingConvention = CallingConvention.Cdecl, EntryPoint = "abort", SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void abort();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __security_init_cookie();

    [DllImport("vcruntime140.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "__FrameUnwindFilter", SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    /// <summary>
    /// The UCRT terminate ends the process. It is the C++ response to an unhandled exception.
    /// </summary>
    [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "terminate", SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void terminate();

    /// <summary>
    /// Allocates room for _Count elements of _Sz bytes each. A zero count returns null without
    /// allocating. Blocks of 4096 bytes or more can be placed on a 32-byte boundary, and
    /// _Deallocate must be given the same count, size and alignment choice to free them.
    /// </summary>
    internal static unsafe void* _Allocate(uint _Count, uint _Sz, [MarshalAs(UnmanagedType.U1)] bool _Try_aligned_allocation) {
        void* result;
        // This test comes first, so a zero count returns null even when _Sz is zero. Any other
        // call needs a nonzero _Sz, because the division in the next check would otherwise throw
        // DivideByZeroException.
        if (_Count == 0U) {
            return null;
        }
        // Checks for overflow before multiplying. If _Count * _Sz would not fit in 32 bits,
        // _Xbad_alloc is called and the product is never used.
        if (uint.MaxValue / _Sz < _Count) {
            Module1._Xbad_alloc();
        }
        // For example, 1000 elements of 8 bytes give 8000, which reaches the 4096-byte threshold.
        // 100 elements of 8 bytes give 800, which does not.
        uint size = _Count * _Sz;
        // Aligned placement applies only to large blocks. Smaller requests go straight to @new,
        // and _Deallocate skips its pointer recovery for them on the same 4096-byte test.
        if (_Try_aligned_allocation && 4096U <= size) {
            uint paddedSize = size + 35U;
            // Unsigned addition wraps. If size is within 35 of uint.MaxValue the padded size comes
            // out smaller, so that case goes to _Xbad_alloc.
            if (paddedSize <= size) {
                Module1._Xbad_alloc();
            }
            // Asking for 35 extra bytes leaves room for both the 4-byte back pointer and up to 31
            // bytes of rounding, whatever address malloc returns.
            void* raw = Module1.@new(paddedSize);
            // malloc reports failure with null. The process then ends here rather than returning
            // null, so callers never see a null result for a nonzero count.
            if (raw == null) {
                Module1._invalid_parameter_noinfo_noreturn();
            }
            // Rounds up to the next multiple of 32. For example, raw 0x1004 gives (0x1004 + 35) &
            // ~31 = 0x1020, which leaves 28 bytes in front. The raw pointer is written into the 4
            // bytes just below the aligned address so _Deallocate can find it again.
            uint alignedAddress = ((uint)raw + 35U) & 4294967264U;
            *((int*)(alignedAddress - 4U)) = (int)raw;
            // The caller receives the aligned address. The 4 bytes just below it belong to the
            // allocation and must not be overwritten.
            result = (void*)alignedAddress;
        } else {
            // Small blocks carry no header. _Deallocate applies the same 4096-byte test and passes
            // such pointers straight to delete.
            result = Module1.@new(size);
            if (result == null) {
                Module1._invalid_parameter_noinfo_noreturn();
            }
        }
        return result;
    }

    /// <summary>
    /// Frees a block from _Allocate. _Count and _Sz must match the allocation so the 4096-byte test
    /// makes the same choice and the right pointer reaches delete.
    /// </summary>
    internal static unsafe void _Deallocate(void* _Ptr, uint _Count, uint _Sz) {
        // This is the same overflow test as in _Allocate, but a failure here ends the process
        // instead of throwing bad_alloc. _Sz must be nonzero for the division.
        if (_Count > uint.MaxValue / _Sz) {
            Module1._invalid_parameter_noinfo_noreturn();
        }
        // Every block of 4096 bytes or more is assumed to carry the back-pointer header. Such
        // blocks must therefore have been allocated with _Try_aligned_allocation true.
        if (4096U <= _Count * _Sz) {
            // Any pointer that _Allocate aligned has its low five bits clear. For example, 0x1020
            // & 31 = 0, while 0x1024 & 31 = 4 stops here.
            if (((uint)_Ptr & 31U) != 0U) {
                Module1._invalid_parameter_noinfo_noreturn();
            }
            // Reads back the raw malloc address that _Allocate stored in the 4 bytes just below
            // the aligned pointer.
            uint rawAddress = (uint)(*((int*)((byte*)_Ptr - 4)));
            // The stored raw address has to lie below the aligned pointer, at least 4 bytes and at
            // most 35 bytes away, because that is the only range _Allocate can produce. For
            // example, 0x1020 - 0x1004 = 28 passes. Anything else stops at
            // _invalid_parameter_noinfo_noreturn before delete is reached.
            if (!(rawAddress < (uint)_Ptr)) {
                Module1._invalid_parameter_noinfo_noreturn();
            }
            uint offset = (uint)_Ptr - rawAddress;
            if (4U > offset) {
                Module1._invalid_parameter_noinfo_noreturn();
            }
            if (offset > 35U) {
                Module1._invalid_parameter_noinfo_noreturn();
            }
            // free must receive the address malloc returned, so the aligned pointer is replaced by
            // the recovered raw one.
            _Ptr = (void*)rawAddress;
        }
        // Small blocks reach this line unchanged, and large blocks reach it with the recovered raw
        // address.
        Module1.delete(_Ptr);
    }

    internal static unsafe void hg(std.aa* value) {
    }

    internal static unsafe void hj(std._String_val._Bxty* value) {
    }

    /// <summary>
    /// Builds the proxy for a bridge. The bridge's first pointer-sized field takes ownership of the
    /// 232-byte EwsProxy, and hv frees it. Each std.basic_string argument goes through
    /// marshal_as_String before EwsProxy_ctor receives it. The isOnline flag and the credential set
    /// are forwarded as given.
    /// </summary>
    internal static unsafe EwsBridge* hu(EwsBridge* bridge, [MarshalAs(UnmanagedType.U1)] bool isOnline, std.basic_string* domain, std.basic_string* serviceUsername, std.basic_string* servicePassword, std.basic_string* appId, std.basic_string* tntId, std.basic_string* clientSc, std.basic_string* discoverUrl, boost.function1* logCb, boost.function5* newCb, boost.function3* modCb, boost.function2* delCb, boost.function2* excludeCb, boost.function1* lostCb, int logLevel) {
        EwsProxy* ewsProxy;
        bool constructed;
        EwsProxy* ptr;
        // Only raw memory is allocated here. EwsProxy_ctor then builds the object in place inside
        // these 232 bytes.
        ewsProxy = ((EwsProxy*)Module1.@new(232U));
        constructed = false;
        try {
            // If malloc returned null, the bridge field is set to null and nothing is freed. hv's
            // null check then skips teardown for this bridge.
            if (ewsProxy == null) {
                ptr = null;
                constructed = true;
            } else {
                // C# evaluates arguments left to right, so the seven marshal_as_String conversions
                // run in parameter order, all before EwsProxy_ctor starts.
                ptr = Module1.EwsProxy_ctor(ewsProxy, isOnline, Module1.marshal_as_String(domain), Module1.marshal_as_String(serviceUsername), Module1.marshal_as_String(servicePassword), Module1.marshal_as_String(appId), Module1.marshal_as_String(tntId), Module1.marshal_as_String(clientSc), Module1.marshal_as_String(discoverUrl), logCb, newCb, modCb, delCb, excludeCb, lostCb, logLevel);
                constructed = true;
            }
        } finally {
            // The flag is set only after EwsProxy_ctor returns. If EwsProxy_ctor or any
            // marshal_as_String conversion throws, the raw memory is released here and the bridge
            // field is left untouched.
            if (!(constructed)) {
                Module1.delete(ewsProxy, 232U);
            }
        }
        *((EwsProxy**)bridge) = ptr;
        // Returns the same bridge pointer it was given, now with its proxy field filled.
        return bridge;
    }

    /// <summary>
    /// Tears down the proxy: EwsProxy_dtor runs first, then the 232-byte block is freed. The bridge
    /// field is not cleared, so calling any method on this bridge afterwards would use freed
    /// memory.
    /// </summary>
    internal static unsafe void hv(EwsBridge* bridge) {
        EwsProxy* ewsProxy = *((EwsProxy**)bridge);
        if (ewsProxy != null) {
            Module1.EwsProxy_dtor(ewsProxy);
            Module1.delete(ewsProxy, 232U);
        }
    }

    internal static unsafe void hw(EwsBridge* bridge, std.basic_string* username, std.basic_string* domain) {
        // Like every forwarder from hw to ie, this reads the EwsProxy pointer from the bridge's
        // first field and passes the remaining arguments through in order. hu must have run, and
        // hv must not have.
        Module1.EwsProxy_subscribeUser(*((EwsProxy**)bridge), Module1.marshal_as_String(username), Module1.marshal_as_String(domain));
    }

    internal static unsafe void hx(EwsBridge* bridge, std.basic_string* username, std.basic_string* domain) {
        // Takes the same two strings as hw, in the same order: username, then domain.
        Module1.EwsProxy_unsubscribeUser(*((EwsProxy**)bridge), Module1.marshal_as_String(username), Module1.marshal_as_String(domain));
    }

    internal static unsafe void hy(EwsBridge* bridge) {
        // Takes no arguments beyond the bridge. EwsProxy_unsubscribeAllUsers reaches the manager
        // through the proxy's first field.
        Module1.EwsProxy_unsubscribeAllUsers(*((EwsProxy**)bridge));
    }

    internal static unsafe void hz(EwsBridge* bridge, std.basic_string* mxSysId, std.basic_string* vmId, std.basic_string* userId, std.basic_string* username, std.basic_string* domain, std.basic_string* from, std.basic_string* fileName, int itemType) {
        // Seven strings are converted in declaration order. itemType is passed through as an int
        // without any check.
        Module1.EwsProxy_addItem(*((EwsProxy**)bridge), Module1.marshal_as_String(mxSysId), Module1.marshal_as_String(vmId), Module1.marshal_as_String(userId), Module1.marshal_as_String(username), Module1.marshal_as_String(domain), Module1.marshal_as_String(from), Module1.marshal_as_String(fileName), itemType);
    }

    internal static unsafe void ia(EwsBridge* bridge, std.basic_string* username, std.basic_string* recordId, [MarshalAs(UnmanagedType.U1)] bool readProp) {
        // readProp is marshalled as a one-byte bool and forwarded unchanged.
        Module1.EwsProxy_updateItem(*((EwsProxy**)bridge), Module1.marshal_as_String(username), Module1.marshal_as_String(recordId), readProp);
    }

    internal static unsafe void ib(EwsBridge* bridge, std.basic_string* username, std.basic_string* recordId) {
        // Same pattern as ia, but without the flag.
        Module1.EwsProxy_deleteItem(*((EwsProxy**)bridge), Module1.marshal_as_String(username), Module1.marshal_as_String(recordId));
    }

    /// <summary>
    /// Copies a native vector into an ArrayList of ExchangeInformation before handing it to
    /// EwsProxy_processChanges. An empty vector still calls EwsProxy_processChanges, with an empty
    /// list.
    /// </summary>
    internal static unsafe void ic(EwsBridge* bridge, std.basic_string* username, std.basic_string* domain, std.vector* items) {
        System.Collections.ArrayList arrayList;
        byte* first;
        uint index;
        int offset;
        // A fresh list is built on every call, so earlier calls leave nothing behind in it.
        arrayList = new System.Collections.ArrayList();
        index = 0U;
        // The vector's first pointer-sized field is its begin pointer, and the next one is its end
        // pointer.
        first = *((byte**)items);
        // The element count is the byte span divided by the 56-byte element size. For example, 168
        // bytes gives 3 elements, and an empty vector gives 0, which skips the loop.
        if ((uint)((*((byte**)items + 1) - first) / 56) > 0U) {
            offset = 0;
            do {
                // Each element is read at begin plus a multiple of 56. Its string sits at offset
                // 0, and a flag byte at offset 24 counts as true when nonzero.
                ExchangeInfo* info = (ExchangeInfo*)(first + offset);
                arrayList.Add(new NorreFen.ExchangeInformation(Module1.marshal_as_String((std.basic_string*)info), *((byte*)info + 24) != 0));
                index += 1U;
                offset += 56;
                // The begin pointer and the count are re-read from the vector on each pass, not
                // cached before the loop.
                first = *((byte**)items);
            } while (index < (uint)((*((byte**)items + 1) - first) / 56));
        }
        // username and domain are converted only after all items have been copied into the list.
        Module1.EwsProxy_processChanges(*((EwsProxy**)bridge), Module1.marshal_as_String(username), Module1.marshal_as_String(domain), arrayList);
    }

    internal static unsafe void id(EwsBridge* bridge, int logLevel) {
        // logLevel is forwarded as given, without a range check.
        Module1.EwsProxy_updateLogLevel(*((EwsProxy**)bridge), logLevel);
    }

    internal static unsafe void ie(EwsBridge* bridge, std.basic_string* username, std.basic_string* domain, std.basic_string* vmId) {
        // Converts three strings in order: username, domain, vmId.
        Module1.EwsProxy_checkItemExists(*((EwsProxy**)bridge), Module1.marshal_as_String(username), Module1.marshal_as_String(domain), Module1.marshal_as_String(vmId));
    }

    /// <summary>
    /// Each function_dtor overload casts its object to the matching base type and delegates to
    /// function_base_dtor. The cast assumes the base part starts at offset 0.
    /// </summary>
    internal static unsafe void function_dtor(boost.function1* callback) {
        Module1.function_base_dtor((boost.function1_base*)callback);
    }

    internal static unsafe void function_dtor(boost.function2* callback) {
        Module1.function_base_dtor((boost.function2_base*)callback);
    }

    internal static unsafe void function_dtor(boost.function5* callback) {
        Module1.function_base_dtor((boost.function5_base*)callback);
    }

    internal static unsafe void function_dtor(boost.function3* callback) {
        Module1.function_base_dtor((boost.function3_base*)callback);
    }

    internal static unsafe void EwsProxy_unsubscribeAllUsers(EwsProxy* proxy) {
        // Treats the proxy's first field as a gcroot holding the EwsManager, then calls
        // unsubscribeAllUsers on that manager.
        Module1.gcroot_get((gcroot<NorreFen.EwsManager>*)proxy).unsubscribeAllUsers();
    }

    /// <summary>
    /// Reports whether the GC handle behind this wrapper currently points at a delegate, and
    /// returns one of msclr's two marker strings. The other auto_gcroot_safe_bool overloads do the
    /// same for their own delegate types.
    /// </summary>
    internal static unsafe string auto_gcroot_safe_bool(msclr.auto_gcroot<LostDelegate>* handle) {
        if (Module1.gcroot_get((gcroot<LostDelegate>*)handle) == null) {
            return msclr._detail_class._safe_false;
        }
        return msclr._detail_class._safe_true;
    }

    /// <summary>
    /// Same test as the LostDelegate overload above, for ModifiedItemDelegate.
    /// </summary>
    internal static unsafe string auto_gcroot_safe_bool(msclr.auto_gcroot<ModifiedItemDelegate>* handle) {
        if (Module1.gcroot_get((gcroot<ModifiedItemDelegate>*)handle) == null) {
            return msclr._detail_class._safe_false;
        }
        return msclr._detail_class._safe_true;
    }

    internal static unsafe string auto_gcroot_safe_bool(msclr.auto_gcroot<DeleteItemDelegate>* handle) {
        if (Module1.gcroot_get((gcroot<DeleteItemDelegate>*)handle) == null) {
            return msclr._detail_class._safe_false;
        }
        return msclr._detail_class._safe_true;
    }

    internal static unsafe string auto_gcroot_safe_bool(msclr.auto_gcroot<NewItemDelegate>* handle) {
        if (Module1.gcroot_get((gcroot<NewItemDelegate>*)handle) == null) {
            return msclr._detail_class._safe_false;
        }
        return msclr._detail_class._safe_true;
    }

    internal static unsafe string auto_gcroot_safe_bool(msclr.auto_gcroot<TraceDelegate>* handle) {
        if (Module1.gcroot_get((gcroot<TraceDelegate>*)handle) == null) {
            return msclr._detail_class._safe_false;
        }
        return msclr._detail_class._safe_true;
    }

    [SecuritySafeCritical]
    internal static unsafe LostDelegate gcroot_get(gcroot<LostDelegate>* handle) {
        // The native field holds the GCHandle as a 32-bit value. Once gcroot_dtor has zeroed it,
        // GCHandle.FromIntPtr receives zero and throws InvalidOperationException.
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        // A handle whose target is null yields null here. The cast fails only if the target holds
        // some other type.
        return (LostDelegate)gcHandle.Target;
    }

    /// <summary>
    /// Frees the GCHandle and zeroes the native field, so the same handle cannot be freed twice
    /// through this wrapper. Each gcroot_dtor overload follows the same pattern for its own type.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void gcroot_dtor(gcroot<LostDelegate>* handle) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Free();
        *((int*)handle) = 0;
    }

    [SecuritySafeCritical]
    internal static unsafe ModifiedItemDelegate gcroot_get(gcroot<ModifiedItemDelegate>* handle) {
        // Every gcroot_get overload follows the same steps: rebuild the GCHandle from the stored
        // 32-bit value, then cast its Target.
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        return (ModifiedItemDelegate)gcHandle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void gcroot_dtor(gcroot<ModifiedItemDelegate>* handle) {
        // Freeing releases the runtime's handle slot. Without the zeroing on the next line, a
        // second free of the same value would act on a released handle.
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Free();
        *((int*)handle) = 0;
    }

    [SecuritySafeCritical]
    internal static unsafe ExcludeItemDelegate gcroot_get(gcroot<ExcludeItemDelegate>* handle) {
        // ExcludeItemDelegate is handled the same way as the other delegate types.
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        return (ExcludeItemDelegate)gcHandle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void gcroot_dtor(gcroot<ExcludeItemDelegate>* handle) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Free();
        *((int*)handle) = 0;
    }

    [SecuritySafeCritical]
    internal static unsafe DeleteItemDelegate gcroot_get(gcroot<DeleteItemDelegate>* handle) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        return (DeleteItemDelegate)gcHandle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void gcroot_dtor(gcroot<DeleteItemDelegate>* handle) {
        // Same free-then-zero order as the other gcroot_dtor overloads.
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Free();
        *((int*)handle) = 0;
    }

    [SecuritySafeCritical]
    internal static unsafe NewItemDelegate gcroot_get(gcroot<NewItemDelegate>* handle) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        return (NewItemDelegate)gcHandle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void gcroot_dtor(gcroot<NewItemDelegate>* handle) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Free();
        *((int*)handle) = 0;
    }

    [SecuritySafeCritical]
    internal static unsafe TraceDelegate gcroot_get(gcroot<TraceDelegate>* handle) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        return (TraceDelegate)gcHandle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void gcroot_dtor(gcroot<TraceDelegate>* handle) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Free();
        *((int*)handle) = 0;
    }

    [SecuritySafeCritical]
    internal static unsafe NorreFen.EwsManager gcroot_get(gcroot<NorreFen.EwsManager>* handle) {
        // EwsProxy_unsubscribeAllUsers uses this overload to reach the manager behind a proxy.
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        return (NorreFen.EwsManager)gcHandle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void gcroot_dtor(gcroot<NorreFen.EwsManager>* handle) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Free();
        *((int*)handle) = 0;
    }

    /// <summary>
    /// Replaces the delegate held by the handle. Passing the same instance does nothing. Otherwise
    /// the old target is disposed if it implements IDisposable, and then the same GCHandle is
    /// pointed at the new one, so the handle value stored in native memory never changes. Each
    /// auto_gcroot_reset overload follows the same rule.
    /// </summary>
    internal static unsafe void auto_gcroot_reset(msclr.auto_gcroot<LostDelegate>* handle, LostDelegate _new_ptr) {
        // For delegate types, != is the delegate inequality operator. A distinct delegate with the
        // same target and method therefore also counts as unchanged and leaves the handle alone.
        if (Module1.gcroot_get((gcroot<LostDelegate>*)handle) != _new_ptr) {
            if (Module1.gcroot_get((gcroot<LostDelegate>*)handle) != null) {
                IDisposable disposable = Module1.gcroot_get((gcroot<LostDelegate>*)handle) as IDisposable;
                if (disposable != null) {
                    disposable.Dispose();
                }
            }
            Module1.gcroot_assign((gcroot<LostDelegate>*)handle, _new_ptr);
        }
    }

    internal static unsafe void auto_gcroot_reset(msclr.auto_gcroot<ModifiedItemDelegate>* handle, ModifiedItemDelegate _new_ptr) {
        // Calls gcroot_get up to three times, and each call rebuilds the GCHandle from the native
        // field.
        if (Module1.gcroot_get((gcroot<ModifiedItemDelegate>*)handle) != _new_ptr) {
            if (Module1.gcroot_get((gcroot<ModifiedItemDelegate>*)handle) != null) {
                IDisposable disposable = Module1.gcroot_get((gcroot<ModifiedItemDelegate>*)handle) as IDisposable;
                if (disposable != null) {
                    disposable.Dispose();
                }
            }
            Module1.gcroot_assign((gcroot<ModifiedItemDelegate>*)handle, _new_ptr);
        }
    }

    internal static unsafe void auto_gcroot_reset(msclr.auto_gcroot<ExcludeItemDelegate>* handle, ExcludeItemDelegate _new_ptr) {
        if (Module1.gcroot_get((gcroot<ExcludeItemDelegate>*)handle) != _new_ptr) {
            if (Module1.gcroot_get((gcroot<ExcludeItemDelegate>*)handle) != null) {
                IDisposable disposable = Module1.gcroot_get((gcroot<ExcludeItemDelegate>*)handle) as IDisposable;
                if (disposable != null) {
                    disposable.Dispose();
                }
            }
            Module1.gcroot_assign((gcroot<ExcludeItemDelegate>*)handle, _new_ptr);
        }
    }

    internal static unsafe void auto_gcroot_reset(msclr.auto_gcroot<DeleteItemDelegate>* handle, DeleteItemDelegate _new_ptr) {
        if (Module1.gcroot_get((gcroot<DeleteItemDelegate>*)handle) != _new_ptr) {
            if (Module1.gcroot_get((gcroot<DeleteItemDelegate>*)handle) != null) {
                IDisposable disposable = Module1.gcroot_get((gcroot<DeleteItemDelegate>*)handle) as IDisposable;
                if (disposable != null) {
                    disposable.Dispose();
                }
            }
            Module1.gcroot_assign((gcroot<DeleteItemDelegate>*)handle, _new_ptr);
        }
    }

    internal static unsafe void auto_gcroot_reset(msclr.auto_gcroot<NewItemDelegate>* handle, NewItemDelegate _new_ptr) {
        if (Module1.gcroot_get((gcroot<NewItemDelegate>*)handle) != _new_ptr) {
            if (Module1.gcroot_get((gcroot<NewItemDelegate>*)handle) != null) {
                IDisposable disposable = Module1.gcroot_get((gcroot<NewItemDelegate>*)handle) as IDisposable;
                if (disposable != null) {
                    disposable.Dispose();
                }
            }
            Module1.gcroot_assign((gcroot<NewItemDelegate>*)handle, _new_ptr);
        }
    }

    internal static unsafe void auto_gcroot_reset(msclr.auto_gcroot<TraceDelegate>* handle, TraceDelegate _new_ptr) {
        if (Module1.gcroot_get((gcroot<TraceDelegate>*)handle) != _new_ptr) {
            if (Module1.gcroot_get((gcroot<TraceDelegate>*)handle) != null) {
                IDisposable disposable = Module1.gcroot_get((gcroot<TraceDelegate>*)handle) as IDisposable;
                if (disposable != null) {
                    disposable.Dispose();
                }
            }
            Module1.gcroot_assign((gcroot<TraceDelegate>*)handle, _new_ptr);
        }
    }

    internal static unsafe void auto_gcroot_reset(msclr.auto_gcroot<NorreFen.EwsManager>* handle, NorreFen.EwsManager _new_ptr) {
        // If the current manager implements IDisposable, it is disposed before the handle is
        // pointed at the replacement. The old manager must not be used after a reset.
        if (Module1.gcroot_get((gcroot<NorreFen.EwsManager>*)handle) != _new_ptr) {
            if (Module1.gcroot_get((gcroot<NorreFen.EwsManager>*)handle) != null) {
                IDisposable disposable = Module1.gcroot_get((gcroot<NorreFen.EwsManager>*)handle) as IDisposable;
                if (disposable != null) {
                    disposable.Dispose();
                }
            }
            Module1.gcroot_assign((gcroot<NorreFen.EwsManager>*)handle, _new_ptr);
        }
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe gcroot<LostDelegate>* gcroot_assign(gcroot<LostDelegate>* handle, LostDelegate t) {
        // Retargets an existing handle and allocates nothing. The native field must already hold a
        // live handle from a constructor, or FromIntPtr fails.
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Target = t;
        // Returns the same pointer it was given.
        return handle;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe gcroot<ModifiedItemDelegate>* gcroot_assign(gcroot<ModifiedItemDelegate>* handle, ModifiedItemDelegate t) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Target = t;
        return handle;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe gcroot<ExcludeItemDelegate>* gcroot_assign(gcroot<ExcludeItemDelegate>* handle, ExcludeItemDelegate t) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Target = t;
        return handle;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe gcroot<DeleteItemDelegate>* gcroot_assign(gcroot<DeleteItemDelegate>* handle, DeleteItemDelegate t) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Target = t;
        return handle;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe gcroot<NewItemDelegate>* gcroot_assign(gcroot<NewItemDelegate>* handle, NewItemDelegate t) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Target = t;
        return handle;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe gcroot<TraceDelegate>* gcroot_assign(gcroot<TraceDelegate>* handle, TraceDelegate t) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Target = t;
        return handle;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe gcroot<NorreFen.EwsManager>* gcroot_assign(gcroot<NorreFen.EwsManager>* handle, NorreFen.EwsManager t) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Target = t;
        return handle;
    }

    internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException) {
        // Always throws. Cleanup uses it to report both the original load failure and the failure
        // that happened during cleanup.
        throw new CrtImplementationDetails.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    internal static void ThrowModuleLoadException(string errorMessage) {
        // Always throws, so no code after a call to it ever runs.
        throw new CrtImplementationDetails.ModuleLoadException(errorMessage);
    }

    internal static void ThrowModuleLoadException(string errorMessage, Exception innerException) {
        throw new CrtImplementationDetails.ModuleLoadException(errorMessage, innerException);
    }

    internal static void RegisterModuleUninitializer(EventHandler handler) {
        // InitializeUninitializer registers DomainUnload through this method.
        CrtImplementationDetails.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    [SecuritySafeCritical]
    internal static unsafe Guid FromGUID(_GUID* guid) {
        // Reads the native GUID field by field: a 4-byte value at offset 0, two 2-byte values at
        // offsets 4 and 6, then eight single bytes from offsets 8 through 15, in host byte order.
        return new Guid((uint)(*((int*)guid)), *((ushort*)((byte*)guid + 4)), *((ushort*)((byte*)guid + 6)), *((byte*)guid + 8), *((byte*)guid + 9), *((byte*)guid + 10), *((byte*)guid + 11), *((byte*)guid + 12), *((byte*)guid + 13), *((byte*)guid + 14), *((byte*)guid + 15));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool __scrt_is_safe_for_managed_code() {
        // The comparison is unsigned: stored values 0 and 1 return false, and any larger value
        // returns true.
        if (Module1.__scrt_native_dllmain_reason <= 1U) {
            return false;
        }
        return true;
    }

    [SecuritySafeCritical]
    internal static unsafe int DoNothing(void* cookie) {
        // The cookie is ignored and the result is always 0.
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsInitialization() {
        // Returns true in either of two cases: per-process setup exists but has not run, or native
        // setup exists, has not run, and the native startup state is still at its default.
        return (Module1.HasPerProcess() && !Module1.InitializedPerProcess) || (Module1.HasNative() && !Module1.InitializedNative && Module1.__scrt_current_native_startup_state == default(__scrt_native_startup_state));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsUninitialization() {
        // Uninitialization is needed exactly when Entered is set.
        return Module1.Entered;
    }

    internal static void mp() {
        // mp through mv each reset one field to zero, false or its default value.
        Module1.Initialized = 0;
    }

    internal static void mq() {
        Module1.Uninitialized = 0;
    }

    internal static void mr() {
        Module1.ga = false;
    }

    internal static void ms() {
        Module1.gb = default(CrtImplementationDetails.Progress);
    }

    internal static void mt() {
        Module1.fy = default(CrtImplementationDetails.Progress);
    }

    internal static void mu() {
        Module1.fp = default(CrtImplementationDetails.Progress);
    }

    internal static void mv() {
        Module1.fs = default(CrtImplementationDetails.Progress);
    }

    [SecuritySafeCritical]
    internal static unsafe void InitializeDefaultAppDomain(CrtImplementationDetails.LanguageSupport* support) {
        // Stores this message in the shared handle before the step starts, so a failure during the
        // step is reported with this text.
        Module1.gcroot_assign((gcroot<string>*)support, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        Module1.InitializeDefaultDomain();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void InitializeUninitializer(CrtImplementationDetails.LanguageSupport* support) {
        Module1.gcroot_assign((gcroot<string>*)support, "The C++ module failed to load during registration for the unload events.\n");
        // Once registered, DomainUnload runs on domain unload and performs the guarded, counted
        // teardown.
        Module1.RegisterModuleUninitializer(new EventHandler(Module1.DomainUnload));
    }

    [SecurityCritical]
    internal static void UninitializeAppDomain() {
        // Runs the per-domain exit callbacks and nothing else.
        Module1._app_exit_callback();
    }

    [SecurityCritical]
    internal static unsafe int UninitializeDefaultDomain(void* cookie) {
        // The process-wide exit callbacks run first. _cexit runs only if native setup was done
        // from the type constructor path, and InitializedNative is cleared in every case.
        Module1._exit_callback();
        Module1.InitializedPerProcess = false;
        if (Module1.InitializedNativeFromCCTOR) {
            Module1._cexit();
            Module1.__scrt_current_native_startup_state = default(__scrt_native_startup_state);
            Module1.InitializedNativeFromCCTOR = false;
        }
        Module1.InitializedNative = false;
        return 0;
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [PrePrepareMethod]
    [SecurityCritical]
    internal static void DomainUnload(object sender, EventArgs e) {
        bool lastReference;
        // Runs only when Initialized is nonzero, and the exchange on Uninitialized lets just one
        // caller through even if several unload events fire. The shared count DomainCount is
        // decremented once, and UninitializeDefaultDomain runs only for the caller that takes it to
        // zero, after UninitializeAppDomain.
        if ((Module1.Initialized != 0) && (Interlocked.Exchange(ref Module1.Uninitialized, 1) == 0)) {
            // Decrements DomainCount before UninitializeAppDomain runs, so the zero test reflects
            // this domain's own release.
            lastReference = Interlocked.Decrement(ref Module1.DomainCount) == 0;
            Module1.UninitializeAppDomain();
            if (lastReference) {
                Module1.UninitializeDefaultDomain();
            }
        }
    }

    /// <summary>
    /// Called on a failed load after DomainCount has been incremented. It undoes that increment,
    /// then runs UninitializeAppDomain, and runs UninitializeDefaultDomain as well only if this was
    /// the last reference. Any exception thrown during this cleanup is wrapped together with the
    /// original one by ThrowNestedModuleLoadException.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void Cleanup(CrtImplementationDetails.LanguageSupport* support, Exception innerException) {
        // Any exception from the decrement or from either teardown step is caught below and
        // wrapped.
        try {
            if (Interlocked.Decrement(ref Module1.DomainCount) == 0) {
                Module1.UninitializeAppDomain();
                Module1.UninitializeDefaultDomain();
            } else {
                Module1.UninitializeAppDomain();
            }
        } catch (Exception exception) {
            Module1.ThrowNestedModuleLoadException(innerException, exception);
        } catch {
            Module1.ThrowNestedModuleLoadException(innerException, null);
        }
    }

    [SecurityCritical]
    internal static unsafe CrtImplementationDetails.LanguageSupport* LanguageSupport_ctor(CrtImplementationDetails.LanguageSupport* support) {
        // The first field of LanguageSupport is a gcroot<string>. The handle created here is what
        // the failure-message assignments write into.
        Module1.gcroot_ctor((gcroot<string>*)support);
        return support;
    }

    [SecurityCritical]
    internal static unsafe void LanguageSupport_dtor(CrtImplementationDetails.LanguageSupport* support) {
        // Frees the message handle and zeroes the field. gcroot_get must not be called on it
        // afterwards.
        Module1.gcroot_dtor((gcroot<string>*)support);
    }

    /// <summary>
    /// The increment of DomainCount sits in an empty-try finally inside a constrained region, so it
    /// cannot be split from setting the flag by an asynchronous abort. The catch blocks then undo
    /// the increment only if it really happened.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void Initialize(CrtImplementationDetails.LanguageSupport* support) {
        // Stays false if _Initialize is never reached. The catch blocks then skip Cleanup, so
        // DomainCount is not decremented for an increment that never happened.
        bool incremented = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try {
            // Stores the failure message first. If _Initialize throws, ThrowModuleLoadException
            // reports whatever message the handle holds at that point, which later steps may have
            // replaced.
            Module1.gcroot_assign((gcroot<string>*)support, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            try {
            } finally {
                Interlocked.Increment(ref Module1.DomainCount);
                incremented = true;
            }
            // Runs the actual module setup with DomainCount already counting this domain.
            Module1._Initialize(support);
        } catch (Exception exception) {
            if (incremented) {
                Module1.Cleanup(support, exception);
            }
            // ThrowModuleLoadException always throws, so Initialize never returns normally once it
            // enters a catch block.
            Module1.ThrowModuleLoadException(Module1.gcroot_get((gcroot<string>*)support), exception);
        } catch {
            if (incremented) {
                Module1.Cleanup(support, null);
            }
            Module1.ThrowModuleLoadException(Module1.gcroot_get((gcroot<string>*)support), null);
        }
    }

    [SecuritySafeCritical]
    internal static unsafe string gcroot_get(gcroot<string>* handle) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        // Initialize reads the current failure message through this overload.
        return (string)gcHandle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe gcroot<string>* gcroot_assign(gcroot<string>* handle, string t) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Target = t;
        return handle;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void gcroot_dtor(gcroot<string>* handle) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Free();
        *((int*)handle) = 0;
    }

    /// <summary>
    /// Allocates a normal GCHandle with a null target and stores it as a 32-bit value in the native
    /// field. gcroot_assign sets the target later and gcroot_dtor frees the handle.
    /// </summary>
    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static unsafe gcroot<string>* gcroot_ctor(gcroot<string>* handle) {
        // GCHandle.Alloc with null creates a normal handle with no target. gcroot_assign can then
        // set a target without allocating again.
        IntPtr value = GCHandle.ToIntPtr(GCHandle.Alloc(null));
        *((int*)handle) = (int)value.ToPointer();
        return handle;
    }

    /// <summary>
    /// Returns the GCHandle stored in _lock, boxed, or null when _lock is not set.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe ValueType _lock_handle() {
        if (Module1._lock != null) {
            IntPtr intPtr = new IntPtr(Module1._lock);
            // The GCHandle struct is boxed to fit the ValueType return type.
            return GCHandle.FromIntPtr(intPtr);
        }
        return null;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void _lock_Construct(object value) {
        // Clears _lock first, so _lock_Set starts from an empty slot.
        Module1._lock = null;
        Module1._lock_Set(value);
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool _lock_IsInitialized() {
        // Reports true only when _lock_Get returns a non-null object.
        return Module1._lock_Get() != null;
    }

    /// <summary>
    /// Reference count for the shared object. The first call creates the object and resets
    /// _lock_ref_count before the increment, so the first caller leaves _lock_ref_count at 1. The
    /// matching _lock_RemoveRef releases the object when the count falls back to 0, so every
    /// _lock_AddRef needs exactly one _lock_RemoveRef.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void _lock_AddRef() {
        if (!Module1._lock_IsInitialized()) {
            Module1._lock_Construct(new Object());
            Module1._lock_ref_count = 0;
        }
        // For example, the first call constructs the object and takes the count from 0 to 1, and a
        // second call raises it to 2.
        Module1._lock_ref_count = Module1._lock_ref_count + 1;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void _lock_RemoveRef() {
        // Tracing counts: going from 2 to 1 keeps the object, and going from 1 to 0 destroys it.
        // Calling this with the count already at 0 takes it to -1 without destroying anything.
        Module1._lock_ref_count = Module1._lock_ref_count - 1;
        if (Module1._lock_ref_count == 0) {
            Module1._lock_Destruct();
        }
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool __alloc_global_lock() {
        // Adds a reference, then reports whether the lock object exists afterwards.
        Module1._lock_AddRef();
        return Module1._lock_IsInitialized();
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void __dealloc_global_lock() {
        // Releases one reference taken by __alloc_global_lock.
        Module1._lock_RemoveRef();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe int _initatexit_m() {
        int result;
        // The 128-byte block holds 32 four-byte entries. With begin and end equal, the exit list
        // starts empty. The method returns 1 on success and 0 when no lock object exists.
        if (Module1.__alloc_global_lock() == true) {
            IntPtr intPtr = Marshal.AllocHGlobal(128);
            Module1.__onexitbegin_m = (delegate*<void>*)Module1.EncodePointer(intPtr.ToPointer());
            Module1.__onexitend_m = Module1.__onexitbegin_m;
            Module1.__exit_list_size = 32U;
            result = 1;
        } else {
            result = 0;
        }
        return result;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe int _initatexit_app_domain() {
        // This variant allocates the same 32-entry table per application domain. It returns 1 even
        // when __alloc_global_lock fails, and in that case the begin, end and size fields are left
        // as they were.
        if (Module1.__alloc_global_lock() == true) {
            IntPtr intPtr = Marshal.AllocHGlobal(128);
            Module1.__onexitbegin_app_domain = (delegate*<void>*)Module1.EncodePointer(intPtr.ToPointer());
            Module1.__onexitend_app_domain = Module1.__onexitbegin_app_domain;
            Module1.__exit_list_size_app_domain = 32U;
        }
        return 1;
    }

    [DebuggerStepThrough]
    internal static ModuleHandle ThisModule_Handle() {
        // Resolves the module that defines ThisModule, which is the module containing this code.
        return typeof(CrtImplementationDetails.ThisModule).Module.ModuleHandle;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe delegate*<void*> ThisModule_ResolveMethod(delegate*<void*> methodToken) {
        // Casts the incoming value to an int metadata token, resolves it to a method in this
        // module, and returns that method's native entry point as a function pointer.
        return (delegate*<void*>)Module1.ThisModule_Handle().ResolveMethodHandle((int)methodToken).GetFunctionPointer().ToPointer();
    }
}
