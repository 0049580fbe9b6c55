// Stand-in for msclr (auto_gcroot, its safe-bool markers) and vcclr's gcroot, as they were
// compiled into the original bridge module: each holds an int GCHandle at offset 0, allocated by
// Module1.gcroot_ctor and set by the auto_gcroot_reset and gcroot_assign overloads. Not
// Microsoft's code.
namespace msclr
{
    internal struct auto_gcroot<T> { internal int _handle; }

    internal static class _detail_class
    {
        /// <summary>The safe-bool markers: true is any non-null value, false is null.</summary>
        internal static readonly string _safe_true = "true";
        internal static readonly string _safe_false = null;
    }
}

internal struct gcroot<T> { internal int _handle; }
