using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

internal partial class Module1 {
    [FixedAddressValueType]
    internal static d.Progress fp;
    [FixedAddressValueType]
    internal static int fr;
    [FixedAddressValueType]
    internal static d.Progress fs;
    [FixedAddressValueType]
    internal static int fx;
    [FixedAddressValueType]
    internal static d.Progress fy;
    [FixedAddressValueType]
    internal static bool ga;
    [FixedAddressValueType]
    internal static d.Progress gb;
    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitend_app_domain;
    [FixedAddressValueType]
    internal static unsafe void* go;
    [FixedAddressValueType]
    internal static int gp;
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;
    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitbegin_app_domain;

    [DllImport("KERNEL32.dll", EntryPoint="DecodePointer")]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* DecodePointer(void* _Ptr);

    [DllImport("KERNEL32.dll", EntryPoint="EncodePointer")]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* EncodePointer(void* _Ptr);

    [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_invalid_parameter_noinfo_noreturn", SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _invalid_parameter_noinfo_noreturn();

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

    [DllImport("libc", CallingConvention = CallingConvention.Cdecl, EntryPoint = "free")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void delete(void* p0, uint p1);

    [DllImport("libc", CallingConvention = CallingConvention.Cdecl, EntryPoint = "free")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void delete(void* p0);

    [DllImport("vcruntime140.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "__std_exception_copy", SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void __std_exception_copy(__std_exception_data* p0, __std_exception_data* p1);

    [DllImport("msvcp140.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?_Xlength_error@std@@YAXPBD@Z", SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void oc(sbyte* p0);

    [DllImport("msvcp140.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?_Xout_of_range@std@@YAXPBD@Z", SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void od(sbyte* p0);

    [DllImport("msvcp140.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "?_Xbad_alloc@std@@YAXXZ", SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void oe();

    [DllImport("libc", CallingConvention = CallingConvention.Cdecl, EntryPoint = "malloc")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* @new(uint p0);

    [DllImport("vcruntime140.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "__CxxRegisterExceptionObject", SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);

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

    [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_cexit", SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _cexit();

    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "Sleep", SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(uint p0);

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

    [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "terminate", SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void terminate();

    /// <summary>
    /// Allocates room for _Count elements of _Sz bytes each. A zero count returns null without
    /// allocating. Blocks of 4096 bytes or more can be placed on a 32-byte boundary, and gv must be
    /// given the same count, size and alignment choice to free them.
    /// </summary>
    internal static unsafe void* gu(uint _Count, uint _Sz, [MarshalAs(UnmanagedType.U1)] bool _Try_aligned_allocation) {
        void* result;
        if (_Count == 0U) {
            return null;
        }
        // Checks for overflow before multiplying. If _Count * _Sz would not fit in 32 bits, oe is
        // called and the product is never used.
        if (uint.MaxValue / _Sz < _Count) {
            Module1.oe();
        }
        uint size = _Count * _Sz;
        // Aligned placement applies only to large blocks. Smaller requests go straight to @new,
        // and gv skips its pointer recovery for them on the same 4096-byte test.
        if (_Try_aligned_allocation && 4096U <= size) {
            // The 35 extra bytes are 31 for rounding up to a 32-byte boundary plus 4 for the
            // stored raw pointer. That guarantees at least 4 bytes sit between the raw start and
            // the aligned address.
            uint paddedSize = size + 35U;
            // Unsigned addition wraps. If size is within 35 of uint.MaxValue the padded size comes
            // out smaller, so that case goes to oe.
            if (paddedSize <= size) {
                Module1.oe();
            }
            void* raw = Module1.@new(paddedSize);
            if (raw == null) {
                Module1._invalid_parameter_noinfo_noreturn();
            }
            // Rounds up to the next multiple of 32. For example, raw 0x1004 gives (0x1004 + 35) &
            // ~31 = 0x1020, which leaves 28 bytes in front. The raw pointer is written into the 4
            // bytes just below the aligned address so gv can find it again.
            uint alignedAddress = ((uint)raw + 35U) & 4294967264U;
            *((int*)(alignedAddress - 4U)) = (int)raw;
            result = (void*)alignedAddress;
        } else {
            result = Module1.@new(size);
            if (result == null) {
                Module1._invalid_parameter_noinfo_noreturn();
            }
        }
        return result;
    }

    /// <summary>
    /// Frees a block from gu. _Count and _Sz must match the allocation so the 4096-byte test makes
    /// the same choice and the right pointer reaches delete.
    /// </summary>
    internal static unsafe void gv(void* _Ptr, uint _Count, uint _Sz) {
        if (_Count > uint.MaxValue / _Sz) {
            Module1._invalid_parameter_noinfo_noreturn();
        }
        // For large blocks the caller's pointer is the aligned one, and the real start is read
        // from the 4 bytes in front of it.
        if (4096U <= _Count * _Sz) {
            // A large block that is not 32-byte aligned did not come from the aligned path, so the
            // stored word in front of it cannot be relied on.
            if (((uint)_Ptr & 31U) != 0U) {
                Module1._invalid_parameter_noinfo_noreturn();
            }
            uint rawAddress = (uint)(*((int*)((byte*)_Ptr - 4)));
            // The stored raw address has to lie below the aligned pointer, at least 4 bytes and at
            // most 35 bytes away, because that is the only range gu can produce. For example,
            // 0x1020 - 0x1004 = 28 passes. Anything else stops at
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
            _Ptr = (void*)rawAddress;
        }
        Module1.delete(_Ptr);
    }

    internal static unsafe void hg(std.aa* value) {
    }

    internal static unsafe void hj(std.ab._Bxty* value) {
    }

    /// <summary>
    /// Builds the proxy for a bridge. The bridge's first pointer-sized field takes ownership of the
    /// 232-byte EwsProxy, and hv frees it. Each std.r argument goes through mb before iu receives
    /// it. The isOnline flag and the credential set are forwarded as given.
    /// </summary>
    internal static unsafe EwsBridge* hu(EwsBridge* bridge, [MarshalAs(UnmanagedType.U1)] bool isOnline, std.r* domain, std.r* serviceUsername, std.r* servicePassword, std.r* appId, std.r* tntId, std.r* clientSc, std.r* discoverUrl, boost.u* logCb, boost.at* newCb, boost.au* modCb, boost.v* delCb, boost.v* excludeCb, boost.u* lostCb, int logLevel) {
        EwsProxy* ewsProxy;
        bool constructed;
        EwsProxy* ptr;
        // The 232 here has to match the size passed to delete in this method and in hv.
        ewsProxy = ((EwsProxy*)Module1.@new(232U));
        constructed = false;
        try {
            // If @new returns null, the bridge stores null and no constructor runs. Every method
            // that reads the proxy from the bridge passes it on without a null check, so only hv
            // copes with that state.
            if (ewsProxy == null) {
                ptr = null;
                constructed = true;
            } else {
                ptr = Module1.iu(ewsProxy, isOnline, Module1.mb(domain), Module1.mb(serviceUsername), Module1.mb(servicePassword), Module1.mb(appId), Module1.mb(tntId), Module1.mb(clientSc), Module1.mb(discoverUrl), logCb, newCb, modCb, delCb, excludeCb, lostCb, logLevel);
                constructed = true;
            }
        } finally {
            // The flag is set only after iu returns. If iu or any mb conversion throws, the raw
            // memory is released here and the bridge field is left untouched.
            if (!(constructed)) {
                Module1.delete(((void*)ewsProxy), 232U);
            }
        }
        *((EwsProxy**)bridge) = ptr;
        return bridge;
    }

    /// <summary>
    /// Tears down the proxy: ix runs first, then the 232-byte block is freed. The bridge field is
    /// not cleared, so calling any method on this bridge afterwards would use freed memory.
    /// </summary>
    internal static unsafe void hv(EwsBridge* bridge) {
        EwsProxy* ewsProxy = *((EwsProxy**)bridge);
        if (ewsProxy != null) {
            Module1.ix(ewsProxy);
            Module1.delete(((void*)ewsProxy), 232U);
        }
    }

    internal static unsafe void hw(EwsBridge* bridge, std.r* username, std.r* domain) {
        Module1.iz(*((EwsProxy**)bridge), Module1.mb(username), Module1.mb(domain));
    }

    internal static unsafe void hx(EwsBridge* bridge, std.r* username, std.r* domain) {
        Module1.ja(*((EwsProxy**)bridge), Module1.mb(username), Module1.mb(domain));
    }

    internal static unsafe void hy(EwsBridge* bridge) {
        Module1.iy(*((EwsProxy**)bridge));
    }

    internal static unsafe void hz(EwsBridge* bridge, std.r* mxSysId, std.r* vmId, std.r* userId, std.r* username, std.r* domain, std.r* from, std.r* fileName, int itemType) {
        Module1.jg(*((EwsProxy**)bridge), Module1.mb(mxSysId), Module1.mb(vmId), Module1.mb(userId), Module1.mb(username), Module1.mb(domain), Module1.mb(from), Module1.mb(fileName), itemType);
    }

    internal static unsafe void ia(EwsBridge* bridge, std.r* username, std.r* recordId, [MarshalAs(UnmanagedType.U1)] bool readProp) {
        Module1.jh(*((EwsProxy**)bridge), Module1.mb(username), Module1.mb(recordId), readProp);
    }

    internal static unsafe void ib(EwsBridge* bridge, std.r* username, std.r* recordId) {
        Module1.ji(*((EwsProxy**)bridge), Module1.mb(username), Module1.mb(recordId));
    }

    /// <summary>
    /// Copies a native vector into an ArrayList of ExchangeInformation before handing it to jj. An
    /// empty vector still calls jj, with an empty list.
    /// </summary>
    internal static unsafe void ic(EwsBridge* bridge, std.r* username, std.r* domain, std.av* items) {
        System.Collections.ArrayList arrayList;
        byte* first;
        uint index;
        int offset;
        arrayList = new System.Collections.ArrayList();
        index = 0U;
        first = *((byte**)items);
        // The element count is (end - begin) / 56, so each native element takes 56 bytes. Its
        // string sits at offset 0 and its flag byte at offset 24, where any nonzero value counts
        // as true.
        if ((uint)((*((byte**)items + 1) - first) / 56) > 0U) {
            offset = 0;
            do {
                ExchangeInfo* info = (ExchangeInfo*)(first + offset);
                arrayList.Add(new NorreFen.ExchangeInformation(Module1.mb((std.r*)info), *((byte*)info + 24) != 0));
                index += 1U;
                offset += 56;
                // Begin and end are read again on every pass rather than cached. The count is
                // checked again before each element, and offset moves in step with index.
                first = *((byte**)items);
            } while (index < (uint)((*((byte**)items + 1) - first) / 56));
        }
        Module1.jj(*((EwsProxy**)bridge), Module1.mb(username), Module1.mb(domain), arrayList);
    }

    internal static unsafe void id(EwsBridge* bridge, int logLevel) {
        Module1.jl(*((EwsProxy**)bridge), logLevel);
    }

    internal static unsafe void ie(EwsBridge* bridge, std.r* username, std.r* domain, std.r* vmId) {
        Module1.jm(*((EwsProxy**)bridge), Module1.mb(username), Module1.mb(domain), Module1.mb(vmId));
    }

    internal static unsafe void ik(boost.u* callback) {
        Module1.hd(((boost.y*)callback));
    }

    internal static unsafe void il(boost.v* callback) {
        Module1.hh(((boost.w*)callback));
    }

    internal static unsafe void iv(boost.at* callback) {
        Module1.kr(((boost.be*)callback));
    }

    internal static unsafe void iw(boost.au* callback) {
        Module1.kq(((boost.bd*)callback));
    }

    internal static unsafe void iy(EwsProxy* proxy) {
        Module1.ks(((bm*)proxy)).unsubscribeAllUsers();
    }

    /// <summary>
    /// Reports whether the GC handle behind this wrapper currently points at a delegate, and
    /// returns one of msclr's two marker strings. The wrappers from jq through jx do the same for
    /// their own delegate types.
    /// </summary>
    internal static unsafe string jo(msclr.ax* handle) {
        int notNull;
        if (Module1.ke(((bg*)handle)) == null) {
            notNull = 0;
        } else {
            notNull = 1;
        }
        if (notNull != 0) {
            return msclr._detail_class._safe_true;
        }
        return msclr._detail_class._safe_false;
    }

    internal static unsafe string jq(msclr.ay* handle) {
        int notNull;
        if (Module1.kg(((bh*)handle)) == null) {
            notNull = 0;
        } else {
            notNull = 1;
        }
        if (notNull != 0) {
            return msclr._detail_class._safe_true;
        }
        return msclr._detail_class._safe_false;
    }

    internal static unsafe string jt(msclr.ba* handle) {
        int notNull;
        if (Module1.kk(((bj*)handle)) == null) {
            notNull = 0;
        } else {
            notNull = 1;
        }
        if (notNull != 0) {
            return msclr._detail_class._safe_true;
        }
        return msclr._detail_class._safe_false;
    }

    internal static unsafe string jv(msclr.bb* handle) {
        if (Module1.km(((bk*)handle)) == null) {
            return msclr._detail_class._safe_false;
        }
        return msclr._detail_class._safe_true;
    }

    internal static unsafe string jx(msclr.bc* handle) {
        int notNull;
        if (Module1.ko(((bl*)handle)) == null) {
            notNull = 0;
        } else {
            notNull = 1;
        }
        if (notNull != 0) {
            return msclr._detail_class._safe_true;
        }
        return msclr._detail_class._safe_false;
    }

    /// <summary>
    /// The native field holds a GCHandle as a 32-bit integer. These getters only convert it back
    /// and read Target, so the field must hold a live handle, and a freed or zeroed handle is not
    /// allowed here.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe LostDelegate ke(bg* handle) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        return (LostDelegate)gcHandle.Target;
    }

    /// <summary>
    /// Frees the GCHandle and zeroes the native field, so the same handle cannot be freed twice
    /// through this wrapper. Each of kh through kt follows the same pattern for its own type.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void kf(bg* handle) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Free();
        *((int*)handle) = 0;
    }

    [SecuritySafeCritical]
    internal static unsafe ModifiedItemDelegate kg(bh* handle) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        return (ModifiedItemDelegate)gcHandle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void kh(bh* handle) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Free();
        *((int*)handle) = 0;
    }

    [SecuritySafeCritical]
    internal static unsafe ExcludeItemDelegate ki(bi* handle) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        return (ExcludeItemDelegate)gcHandle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void kj(bi* handle) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Free();
        *((int*)handle) = 0;
    }

    [SecuritySafeCritical]
    internal static unsafe DeleteItemDelegate kk(bj* handle) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        return (DeleteItemDelegate)gcHandle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void kl(bj* handle) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Free();
        *((int*)handle) = 0;
    }

    [SecuritySafeCritical]
    internal static unsafe NewItemDelegate km(bk* handle) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        return (NewItemDelegate)gcHandle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void kn(bk* handle) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Free();
        *((int*)handle) = 0;
    }

    [SecuritySafeCritical]
    internal static unsafe TraceDelegate ko(bl* handle) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        return (TraceDelegate)gcHandle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void kp(bl* handle) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Free();
        *((int*)handle) = 0;
    }

    [SecuritySafeCritical]
    internal static unsafe NorreFen.EwsManager ks(bm* handle) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        return (NorreFen.EwsManager)gcHandle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void kt(bm* handle) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Free();
        *((int*)handle) = 0;
    }

    /// <summary>
    /// Replaces the delegate held by the handle. Passing the same instance does nothing. Otherwise
    /// the old target is disposed if it implements IDisposable, and then the same GCHandle is
    /// pointed at the new one, so the handle value stored in native memory never changes. Each of
    /// kv through lc follows the same rule.
    /// </summary>
    internal static unsafe void ku(msclr.ax* handle, LostDelegate _new_ptr) {
        if ((object)Module1.ke(((bg*)handle)) != (object)_new_ptr) {
            if (Module1.ke(((bg*)handle)) != null) {
                IDisposable disposable = (object)Module1.ke(((bg*)handle)) as IDisposable;
                if (disposable != null) {
                    disposable.Dispose();
                }
            }
            Module1.ld(((bg*)handle), _new_ptr);
        }
    }

    internal static unsafe void kv(msclr.ay* handle, ModifiedItemDelegate _new_ptr) {
        if ((object)Module1.kg(((bh*)handle)) != (object)_new_ptr) {
            if (Module1.kg(((bh*)handle)) != null) {
                IDisposable disposable = (object)Module1.kg(((bh*)handle)) as IDisposable;
                if (disposable != null) {
                    disposable.Dispose();
                }
            }
            Module1.le(((bh*)handle), _new_ptr);
        }
    }

    internal static unsafe void kw(msclr.az* handle, ExcludeItemDelegate _new_ptr) {
        if ((object)Module1.ki(((bi*)handle)) != (object)_new_ptr) {
            if (Module1.ki(((bi*)handle)) != null) {
                IDisposable disposable = (object)Module1.ki(((bi*)handle)) as IDisposable;
                if (disposable != null) {
                    disposable.Dispose();
                }
            }
            Module1.lf(((bi*)handle), _new_ptr);
        }
    }

    internal static unsafe void kx(msclr.ba* handle, DeleteItemDelegate _new_ptr) {
        if ((object)Module1.kk(((bj*)handle)) != (object)_new_ptr) {
            if (Module1.kk(((bj*)handle)) != null) {
                IDisposable disposable = (object)Module1.kk(((bj*)handle)) as IDisposable;
                if (disposable != null) {
                    disposable.Dispose();
                }
            }
            Module1.lg(((bj*)handle), _new_ptr);
        }
    }

    internal static unsafe void ky(msclr.bb* handle, NewItemDelegate _new_ptr) {
        if ((object)Module1.km(((bk*)handle)) != (object)_new_ptr) {
            if (Module1.km(((bk*)handle)) != null) {
                IDisposable disposable = (object)Module1.km(((bk*)handle)) as IDisposable;
                if (disposable != null) {
                    disposable.Dispose();
                }
            }
            Module1.lh(((bk*)handle), _new_ptr);
        }
    }

    internal static unsafe void kz(msclr.bc* handle, TraceDelegate _new_ptr) {
        if ((object)Module1.ko(((bl*)handle)) != (object)_new_ptr) {
            if (Module1.ko(((bl*)handle)) != null) {
                IDisposable disposable = (object)Module1.ko(((bl*)handle)) as IDisposable;
                if (disposable != null) {
                    disposable.Dispose();
                }
            }
            Module1.li(((bl*)handle), _new_ptr);
        }
    }

    internal static unsafe void lc(msclr.bf* handle, NorreFen.EwsManager _new_ptr) {
        if ((object)Module1.ks(((bm*)handle)) != (object)_new_ptr) {
            if ((object)Module1.ks(((bm*)handle)) != null) {
                IDisposable disposable = (object)Module1.ks(((bm*)handle)) as IDisposable;
                if (disposable != null) {
                    disposable.Dispose();
                }
            }
            Module1.lj(((bm*)handle), _new_ptr);
        }
    }

    /// <summary>
    /// Changes the target of an existing handle and allocates nothing. The handle must already have
    /// been allocated and not yet freed.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe bg* ld(bg* handle, LostDelegate t) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Target = (object)t;
        return handle;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe bh* le(bh* handle, ModifiedItemDelegate t) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Target = (object)t;
        return handle;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe bi* lf(bi* handle, ExcludeItemDelegate t) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Target = (object)t;
        return handle;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe bj* lg(bj* handle, DeleteItemDelegate t) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Target = (object)t;
        return handle;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe bk* lh(bk* handle, NewItemDelegate t) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Target = (object)t;
        return handle;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe bl* li(bl* handle, TraceDelegate t) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Target = (object)t;
        return handle;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe bm* lj(bm* handle, NorreFen.EwsManager t) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Target = (object)t;
        return handle;
    }

    /// <summary>
    /// Raised when cleanup after a load failure throws again. Both exceptions go into the thrown
    /// exception, and the nested one may be null when a non-CLS exception was caught.
    /// </summary>
    internal static void md(Exception innerException, Exception nestedException) {
        throw new d.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    internal static void me(string errorMessage) {
        throw new d.ModuleLoadException(errorMessage);
    }

    internal static void me(string errorMessage, Exception innerException) {
        throw new d.ModuleLoadException(errorMessage, innerException);
    }

    internal static void mf(EventHandler handler) {
        d.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    [SecuritySafeCritical]
    internal static unsafe Guid mg(_GUID* guid) {
        return new Guid((uint)(*((int*)guid)), *((ushort*)((byte*)guid + 4)), *((ushort*)((byte*)guid + 6)), *((byte*)guid + 8), *((byte*)guid + 9), *((byte*)guid + 10), *((byte*)guid + 11), *((byte*)guid + 12), *((byte*)guid + 13), *((byte*)guid + 14), *((byte*)guid + 15));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool __scrt_is_safe_for_managed_code() {
        // Reports managed code as usable only once the native load reason is above 1.
        if (Module1.__scrt_native_dllmain_reason <= 1U) {
            return false;
        }
        return true;
    }

    [SecuritySafeCritical]
    internal static unsafe int mj(void* cookie) {
        // The call keeps nothing useful alive and the method always returns 0. Only its signature
        // appears to matter to whatever calls it.
        GC.KeepAlive(((object)2147483647));
        return 0;
    }

    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool mm() {
        return (Module1.mk() && !Module1.fv) || (Module1.ml() && !Module1.gc && Module1.__scrt_current_native_startup_state == default(__scrt_native_startup_state));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool mn() {
        return Module1.ft;
    }

    internal static void mp() {
        Module1.fx = 0;
    }

    internal static void mq() {
        Module1.fr = 0;
    }

    internal static void mr() {
        Module1.ga = false;
    }

    internal static void ms() {
        Module1.gb = default(d.Progress);
    }

    internal static void mt() {
        Module1.fy = default(d.Progress);
    }

    internal static void mu() {
        Module1.fp = default(d.Progress);
    }

    internal static void mv() {
        Module1.fs = default(d.Progress);
    }

    [SecuritySafeCritical]
    internal static unsafe void mx(d.LanguageSupport* support) {
        Module1.nm(((bu*)support), "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        Module1.mo();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void nb(d.LanguageSupport* support) {
        Module1.nm(((bu*)support), "The C++ module failed to load during registration for the unload events.\n");
        Module1.mf(new EventHandler(Module1.ng));
    }

    [SecurityCritical]
    internal static void nd() {
        Module1._app_exit_callback();
    }

    [SecurityCritical]
    internal static unsafe int ne(void* cookie) {
        Module1._exit_callback();
        Module1.fv = false;
        if (Module1.fz) {
            Module1._cexit();
            Module1.__scrt_current_native_startup_state = default(__scrt_native_startup_state);
            Module1.fz = false;
        }
        Module1.gc = false;
        return 0;
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [PrePrepareMethod]
    [SecurityCritical]
    internal static void ng(object sender, EventArgs e) {
        bool lastReference;
        // Runs only when fx is nonzero, and the exchange on fr lets just one caller through even
        // if several unload events fire. The shared count fw is decremented once, and nf runs only
        // for the caller that takes it to zero, after nd.
        if ((Module1.fx != 0) && (Interlocked.Exchange(ref Module1.fr, 1) == 0)) {
            lastReference = Interlocked.Decrement(ref Module1.fw) == 0;
            Module1.nd();
            if (lastReference) {
                Module1.nf();
            }
        }
    }

    /// <summary>
    /// Called on a failed load after fw has been incremented. It undoes that increment, then runs
    /// nd, and runs nf as well only if this was the last reference. Any exception thrown during
    /// this cleanup is wrapped together with the original one by md.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void nh(d.LanguageSupport* support, Exception innerException) {
        try {
            if (Interlocked.Decrement(ref Module1.fw) == 0) {
                Module1.nd();
                Module1.nf();
            } else {
                Module1.nd();
            }
        } catch (Exception exception) {
            Module1.md(innerException, exception);
        } catch {
            Module1.md(innerException, (Exception)null);
        }
    }

    [SecurityCritical]
    internal static unsafe d.LanguageSupport* ni(d.LanguageSupport* support) {
        Module1.no(((bu*)support));
        return support;
    }

    [SecurityCritical]
    internal static unsafe void nj(d.LanguageSupport* support) {
        Module1.nn(((bu*)support));
    }

    /// <summary>
    /// The increment of fw sits in an empty-try finally inside a constrained region, so it cannot
    /// be split from setting the flag by an asynchronous abort. The catch blocks then undo the
    /// increment only if it really happened.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void nk(d.LanguageSupport* support) {
        bool incremented = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try {
            // Stores the failure message first. If nc throws, me reports whatever message the
            // handle holds at that point, which later steps may have replaced.
            Module1.nm(((bu*)support), "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            try {
            } finally {
                Interlocked.Increment(ref Module1.fw);
                incremented = true;
            }
            Module1.nc(support);
        } catch (Exception exception) {
            if (incremented) {
                Module1.nh(support, exception);
            }
            Module1.me(Module1.nl(((bu*)support)), exception);
        } catch {
            if (incremented) {
                Module1.nh(support, (Exception)null);
            }
            Module1.me(Module1.nl(((bu*)support)), (Exception)null);
        }
    }

    [SecuritySafeCritical]
    internal static unsafe string nl(bu* handle) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        return (string)gcHandle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe bu* nm(bu* handle, string t) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Target = (object)t;
        return handle;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void nn(bu* handle) {
        IntPtr intPtr = new IntPtr(*((int*)handle));
        GCHandle gcHandle = GCHandle.FromIntPtr(intPtr);
        gcHandle.Free();
        *((int*)handle) = 0;
    }

    /// <summary>
    /// Allocates a normal GCHandle with a null target and stores it as a 32-bit value in the native
    /// field. nm sets the target later and nn frees the handle.
    /// </summary>
    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static unsafe bu* no(bu* handle) {
        IntPtr value = GCHandle.ToIntPtr(GCHandle.Alloc((object)null));
        *((int*)handle) = (int)value.ToPointer();
        return handle;
    }

    /// <summary>
    /// Returns the GCHandle stored in go, boxed, or null when go is not set.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe ValueType nq() {
        if (Module1.go != null) {
            IntPtr intPtr = new IntPtr(Module1.go);
            return (ValueType)GCHandle.FromIntPtr(intPtr);
        }
        return ((ValueType)null);
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void nr(object value) {
        Module1.go = null;
        Module1.ns(value);
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool nv() {
        return Module1.nt() != null;
    }

    /// <summary>
    /// Reference count for the shared object. The first call creates the object and resets gp
    /// before the increment, so the first caller leaves gp at 1. The matching nx releases the
    /// object when the count falls back to 0, so every nw needs exactly one nx.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void nw() {
        if (!Module1.nv()) {
            Module1.nr(((object)new Object()));
            Module1.gp = 0;
        }
        Module1.gp = Module1.gp + 1;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void nx() {
        Module1.gp = Module1.gp - 1;
        if (Module1.gp == 0) {
            Module1.nu();
        }
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool ny() {
        Module1.nw();
        return Module1.nv();
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void nz() {
        Module1.nx();
    }

    /// <summary>
    /// Sets up the exit-callback table: 128 bytes from the unmanaged heap hold 32 four-byte
    /// entries. The pointer is stored encoded, begin and end start out equal so the list is empty,
    /// and the capacity is kept as 32.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe int _initatexit_m() {
        int result;
        // If the shared object could not be set up, nothing is allocated and 0 is returned, so the
        // caller sees a failure.
        if (Module1.ny() == true) {
            IntPtr intPtr = Marshal.AllocHGlobal(128);
            Module1.gm = (delegate*<void>*)Module1.EncodePointer(intPtr.ToPointer());
            Module1.gq = Module1.gm;
            Module1.gn = 32U;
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
        // when ny fails, and in that case the begin, end and size fields are left as they were.
        if (Module1.ny() == true) {
            IntPtr intPtr = Marshal.AllocHGlobal(128);
            Module1.__onexitbegin_app_domain = (delegate*<void>*)Module1.EncodePointer(intPtr.ToPointer());
            Module1.__onexitend_app_domain = Module1.__onexitbegin_app_domain;
            Module1.__exit_list_size_app_domain = 32U;
        }
        return 1;
    }

    [DebuggerStepThrough]
    internal static ModuleHandle oa() {
        return typeof(d.ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// Treats the incoming value as a metadata token in this module, resolves it to a method, and
    /// returns that method's native entry point.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe delegate*<void*> ob(delegate*<void*> methodToken) {
        return (delegate*<void*>)Module1.oa().ResolveMethodHandle((int)methodToken).GetFunctionPointer().ToPointer();
    }
}
