// Stand-in for Boost.Function (boost::function), whose instances the native host hands to the
// bridge as callbacks: here each holds a GCHandle to a managed method of the host. functionN is
// the boost::function of N arguments, and functionN_base its part that holds the target. Not
// Boost's code.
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
                // Boost throws boost::bad_function_call for a call to an empty function; this stub
                // throws InvalidOperationException instead.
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

    internal struct function1_base { internal int _handle; }
    internal struct function2_base { internal int _handle; }
    internal struct function5_base { internal int _handle; }
    internal struct function3_base { internal int _handle; }

    /// <summary>boost::function&lt;void(std::string)&gt;: the log and lost callbacks.</summary>
    internal unsafe struct function1
    {
        internal delegate void Target(std.basic_string* a0);
        internal function1_base _base;
        internal static function1* create(function1* self, Target target) { self->_base._handle = function_base.alloc(target); return self; }
        /// <summary>
        /// Copying an empty function throws here, through function_base.target, whereas
        /// boost::function copies an empty one as empty; the same holds for the other three copy
        /// methods.
        /// </summary>
        internal static function1* copy(function1* self, function1* other) { self->_base._handle = function_base.alloc(function_base.target(other->_base._handle)); return self; }
        internal void invoke(std.basic_string* a0) { ((Target)function_base.target(_base._handle))(a0); }
    }

    /// <summary>boost::function&lt;void(std::string, std::string)&gt;: delete and exclude.</summary>
    internal unsafe struct function2
    {
        internal delegate void Target(std.basic_string* a0, std.basic_string* a1);
        internal function2_base _base;
        internal static function2* create(function2* self, Target target) { self->_base._handle = function_base.alloc(target); return self; }
        internal static function2* copy(function2* self, function2* other) { self->_base._handle = function_base.alloc(function_base.target(other->_base._handle)); return self; }
        internal void invoke(std.basic_string* a0, std.basic_string* a1) { ((Target)function_base.target(_base._handle))(a0, a1); }
    }

    /// <summary>boost::function of five strings: the new-item callback.</summary>
    internal unsafe struct function5
    {
        internal delegate void Target(std.basic_string* a0, std.basic_string* a1, std.basic_string* a2, std.basic_string* a3, std.basic_string* a4);
        internal function5_base _base;
        internal static function5* create(function5* self, Target target) { self->_base._handle = function_base.alloc(target); return self; }
        internal static function5* copy(function5* self, function5* other) { self->_base._handle = function_base.alloc(function_base.target(other->_base._handle)); return self; }
        internal void invoke(std.basic_string* a0, std.basic_string* a1, std.basic_string* a2, std.basic_string* a3, std.basic_string* a4) { ((Target)function_base.target(_base._handle))(a0, a1, a2, a3, a4); }
    }

    /// <summary>boost::function&lt;void(std::string, std::string, bool)&gt;: the modified callback.</summary>
    internal unsafe struct function3
    {
        internal delegate void Target(std.basic_string* a0, std.basic_string* a1, bool a2);
        internal function3_base _base;
        internal static function3* create(function3* self, Target target) { self->_base._handle = function_base.alloc(target); return self; }
        internal static function3* copy(function3* self, function3* other) { self->_base._handle = function_base.alloc(function_base.target(other->_base._handle)); return self; }
        internal void invoke(std.basic_string* a0, std.basic_string* a1, bool a2) { ((Target)function_base.target(_base._handle))(a0, a1, a2); }
    }
}

internal partial class Module1
{
    /// <summary>The destructors of the four function types.</summary>
    internal static unsafe void function_base_dtor(boost.function1_base* function) { boost.function_base.free(&function->_handle); }
    internal static unsafe void function_base_dtor(boost.function2_base* function) { boost.function_base.free(&function->_handle); }
    internal static unsafe void function_base_dtor(boost.function5_base* function) { boost.function_base.free(&function->_handle); }
    internal static unsafe void function_base_dtor(boost.function3_base* function) { boost.function_base.free(&function->_handle); }
}
