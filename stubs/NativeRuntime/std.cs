// Stand-in for the parts of the MSVC C++ library (std::string, std::vector) that were compiled
// into the original bridge module: the same roles, in their plainest form. Not Microsoft's code.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace std
{
    /// <summary>std::string: a buffer pointer in _Bx, then size and capacity; 24 bytes, so that
    /// the flag of an ExchangeInfo that starts with one sits at offset 24.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    internal struct basic_string
    {
        [FieldOffset(0)] internal _String_val._Bxty _Bx;
        [FieldOffset(16)] internal uint _Mysize;
        [FieldOffset(20)] internal uint _Myres;
    }

    /// <summary>The string's storage pair; nothing in this build reads it apart.</summary>
    internal struct aa
    {
    }

    internal struct _String_val
    {
        /// <summary>The string's buffer: here always a pointer to a heap block ending in a NUL.</summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        internal unsafe struct _Bxty
        {
            [FieldOffset(0)] internal sbyte* _Ptr;
        }
    }

    /// <summary>std::vector&lt;ExchangeInfo&gt;: begin, end and capacity pointers.</summary>
    internal unsafe struct vector
    {
        internal ExchangeInfo* _Myfirst;
        internal ExchangeInfo* _Mylast;
        internal ExchangeInfo* _Myend;
    }
}

internal partial class Module1
{
    /// <summary>marshal_as&lt;String^&gt;(std::string): the string's bytes as UTF-8.</summary>
    internal static unsafe string marshal_as_String(std.basic_string* value)
    {
        return new string(value->_Bx._Ptr, 0, (int)value->_Mysize, Encoding.UTF8);
    }

    /// <summary>marshal_as&lt;std::string&gt;(String^): constructs the string at result.</summary>
    internal static unsafe std.basic_string* marshal_as_basic_string(std.basic_string* result, string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
        sbyte* buffer = (sbyte*)Module1.@new((uint)bytes.Length + 1U);
        Marshal.Copy(bytes, 0, (IntPtr)buffer, bytes.Length);
        buffer[bytes.Length] = 0;
        result->_Bx._Ptr = buffer;
        result->_Mysize = (uint)bytes.Length;
        result->_Myres = (uint)bytes.Length;
        return result;
    }

    /// <summary>~std::string: frees the buffer.</summary>
    internal static unsafe void basic_string_dtor(std.basic_string* value)
    {
        Module1.delete(value->_Bx._Ptr);
        value->_Bx._Ptr = null;
        value->_Mysize = 0U;
    }
}
