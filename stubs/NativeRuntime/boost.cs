// Stand-in for Boost.Function (boost::function), whose instances the native host hands to the
// bridge as callbacks: here each holds a GCHandle to a managed method of the host. Not Boost's code.
using System;
using System.Runtime.InteropServices;

namespace boost
{
    /// <summary>Shared handling of the one int GCHandle that each function object holds.</summary>
    internal static class function_base
    {
        internal static int alloc(object target)
        {
            return (int)GCHandle.ToIntPtr(GCHandle.Alloc(target));
        }

        internal static object target(int handle)
        {
            if (handle == 0)
            {
                throw new InvalidOperationException("call to empty boost::function");
            }
            return GCHandle.FromIntPtr(new IntPtr(handle)).Target;
        }

        internal static unsafe void free(int* handle)
        {
            if (*handle != 0)
            {
                GCHandle.FromIntPtr(new IntPtr(*handle)).Free();
                *handle = 0;
            }
        }
    }

    internal struct y { internal int _handle; }
    internal struct w { internal int _handle; }
    internal struct be { internal int _handle; }
    internal struct bd { internal int _handle; }

    /// <summary>boost::function&lt;void(std::string)&gt;: the log and lost callbacks.</summary>
    internal unsafe struct u
    {
        internal delegate void Target(std.r* a0);
        internal y _base;
        internal static u* create(u* self, Target target) { self->_base._handle = function_base.alloc(target); return self; }
        internal static u* copy(u* self, u* other) { self->_base._handle = function_base.alloc(function_base.target(other->_base._handle)); return self; }
        internal void invoke(std.r* a0) { ((Target)function_base.target(_base._handle))(a0); }
    }

    /// <summary>boost::function&lt;void(std::string, std::string)&gt;: delete and exclude.</summary>
    internal unsafe struct v
    {
        internal delegate void Target(std.r* a0, std.r* a1);
        internal w _base;
        internal static v* create(v* self, Target target) { self->_base._handle = function_base.alloc(target); return self; }
        internal static v* copy(v* self, v* other) { self->_base._handle = function_base.alloc(function_base.target(other->_base._handle)); return self; }
        internal void invoke(std.r* a0, std.r* a1) { ((Target)function_base.target(_base._handle))(a0, a1); }
    }

    /// <summary>boost::function of five strings: the new-item callback.</summary>
    internal unsafe struct at
    {
        internal delegate void Target(std.r* a0, std.r* a1, std.r* a2, std.r* a3, std.r* a4);
        internal be _base;
        internal static at* create(at* self, Target target) { self->_base._handle = function_base.alloc(target); return self; }
        internal static at* copy(at* self, at* other) { self->_base._handle = function_base.alloc(function_base.target(other->_base._handle)); return self; }
        internal void invoke(std.r* a0, std.r* a1, std.r* a2, std.r* a3, std.r* a4) { ((Target)function_base.target(_base._handle))(a0, a1, a2, a3, a4); }
    }

    /// <summary>boost::function&lt;void(std::string, std::string, bool)&gt;: the modified callback.</summary>
    internal unsafe struct au
    {
        internal delegate void Target(std.r* a0, std.r* a1, bool a2);
        internal bd _base;
        internal static au* create(au* self, Target target) { self->_base._handle = function_base.alloc(target); return self; }
        internal static au* copy(au* self, au* other) { self->_base._handle = function_base.alloc(function_base.target(other->_base._handle)); return self; }
        internal void invoke(std.r* a0, std.r* a1, bool a2) { ((Target)function_base.target(_base._handle))(a0, a1, a2); }
    }
}

internal partial class Module1
{
    /// <summary>The destructors of the four function types.</summary>
    internal static unsafe void hd(boost.y* function) { boost.function_base.free(&function->_handle); }
    internal static unsafe void hh(boost.w* function) { boost.function_base.free(&function->_handle); }
    internal static unsafe void kr(boost.be* function) { boost.function_base.free(&function->_handle); }
    internal static unsafe void kq(boost.bd* function) { boost.function_base.free(&function->_handle); }
}
