// Stand-in for the MSVC runtime's C++/CLI module start-up (<CrtImplementationDetails>, the
// native start-up state and exit-callback lists) that was compiled into the original bridge
// module. Nothing in this build starts the module through it; it is here so that Module1's
// start-up code compiles and does its work when called. Not Microsoft's code.
using System;
using System.Runtime.InteropServices;

namespace CrtImplementationDetails
{
    /// <summary>Holds the message of a load failure in a gcroot&lt;String^&gt; at offset 0.</summary>
    internal struct LanguageSupport { internal int _handle; }

    internal enum Progress { NotStarted, Started, Finished }

    internal sealed class ThisModule { }

    internal class ModuleLoadException : Exception
    {
        public ModuleLoadException(string message) : base(message) { }
        public ModuleLoadException(string message, Exception innerException) : base(message, innerException) { }
    }

    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
            : base(message, innerException) { NestedException = nestedException; }
        public Exception NestedException { get; }
    }

    /// <summary>Runs the handlers it is given when the domain unloads or the process exits.</summary>
    internal sealed class ModuleUninitializer
    {
        internal static readonly ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

        internal void AddHandler(EventHandler handler)
        {
            AppDomain.CurrentDomain.DomainUnload += handler;
            AppDomain.CurrentDomain.ProcessExit += handler;
        }
    }
}

internal enum __scrt_native_startup_state { uninitialized, initializing, initialized }
internal struct _s__ThrowInfo { }
internal struct __std_exception_data { }
internal struct _EXCEPTION_POINTERS { }
internal struct _GUID { }

internal partial class Module1
{
    internal static bool Entered;                             // module initialised
    internal static bool InitializedPerProcess;               // default domain initialised
    internal static int DomainCount;                          // domains holding the module
    internal static bool InitializedNativeFromCCTOR;          // the native start-up must be undone at exit
    internal static bool InitializedNative;                   // native start-up entered from managed code
    internal static unsafe delegate*<void>* __onexitbegin_m;  // process exit list: begin (encoded)
    internal static unsafe delegate*<void>* __onexitend_m;    // end
    internal static uint __exit_list_size;                    // capacity
    internal static uint __scrt_native_dllmain_reason;
    internal static __scrt_native_startup_state __scrt_current_native_startup_state;

    internal static bool HasPerProcess() { return AppDomain.CurrentDomain.IsDefaultAppDomain(); }
    internal static bool HasNative() { return __scrt_current_native_startup_state != __scrt_native_startup_state.initialized; }
    internal static void InitializeDefaultDomain() { InitializedPerProcess = true; }

    /// <summary>Initialises the module in this domain and registers its tear-down.</summary>
    internal static unsafe void _Initialize(CrtImplementationDetails.LanguageSupport* support)
    {
        if (Module1.NeedsInitialization())
        {
            Module1.InitializeDefaultAppDomain(support);
        }
        Module1.InitializeUninitializer(support);
        Module1.Entered = true;
    }

    internal static void UninitializeDefaultDomain() { Entered = false; }

    internal static unsafe void _lock_Set(object value) { _lock = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer(); }
    internal static object _lock_Get() { return _lock_handle() == null ? null : ((GCHandle)_lock_handle()).Target; }

    internal static unsafe void _lock_Destruct()
    {
        if (_lock != null)
        {
            GCHandle.FromIntPtr(new IntPtr(_lock)).Free();
            _lock = null;
        }
    }

    internal static unsafe void _exit_callback() { RunExitList(ref __onexitbegin_m, ref __onexitend_m); }
    internal static unsafe void _app_exit_callback() { RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain); }

    /// <summary>Calls the registered functions, last first, then frees the list.</summary>
    private static unsafe void RunExitList(ref delegate*<void>* begin, ref delegate*<void>* end)
    {
        if (begin == null)
        {
            return;
        }
        var first = (delegate*<void>*)Module1.DecodePointer(begin);
        var last = (delegate*<void>*)Module1.DecodePointer(end);
        while (--last >= first)
        {
            if (*last != null) ((delegate*<void>)Module1.DecodePointer(*last))();
        }
        Marshal.FreeHGlobal((IntPtr)first);
        begin = end = null;
        Module1.__dealloc_global_lock();
    }
}
