// Stand-in for msclr (auto_gcroot, its safe-bool markers) and vcclr's gcroot, as they were
// compiled into the original bridge module: each holds an int GCHandle at offset 0, allocated by
// Module1.no and set by the ku...lj assignments. Not Microsoft's code.
namespace msclr
{
    internal struct ax { internal int _handle; }
    internal struct ay { internal int _handle; }
    internal struct az { internal int _handle; }
    internal struct ba { internal int _handle; }
    internal struct bb { internal int _handle; }
    internal struct bc { internal int _handle; }
    internal struct bf { internal int _handle; }

    internal static class _detail_class
    {
        /// <summary>The safe-bool markers: true is any non-null value, false is null.</summary>
        internal static readonly string _safe_true = "true";
        internal static readonly string _safe_false = null;
    }
}

internal struct bg { internal int _handle; }
internal struct bh { internal int _handle; }
internal struct bi { internal int _handle; }
internal struct bj { internal int _handle; }
internal struct bk { internal int _handle; }
internal struct bl { internal int _handle; }
internal struct bm { internal int _handle; }
internal struct bu { internal int _handle; }
