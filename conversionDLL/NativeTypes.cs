using System.Runtime.InteropServices;

// Native value types that Module1 knows only through pointers. Sizes are given where the managed
// side allocates them for the native half (see stubs/conversionDLL.c).

namespace std
{
    internal struct _Container_base12 { }
    internal struct _Exception_ptr { }
    internal struct _Iterator_base0 { }
    internal struct _Iterator_base12 { }
    internal struct _Tree_const_iterator { }
    internal struct less { }
    internal struct allocator { }
    internal struct @string { }
    internal struct wstring { }
    internal struct map { }
    internal struct _Tree { }
    internal struct char_allocator { }
    internal struct wchar_allocator { }
    internal struct map_pair { }
    internal struct pair { }
    internal struct di { }
    internal struct _String_val { }
    internal struct pair_allocator { }
    internal struct _Tree_iterator { }
    internal struct _Tree_val { }
    internal struct _Tree_nod
    {
        internal struct _Node { }
    }
    internal struct _Tree_unchecked_const_iterator { }
    internal struct node_allocator { }
    internal struct dv { }
    internal struct exception { }
    internal struct ios_base
    {
        internal struct failure { }
    }
    internal struct locale
    {
        internal struct facet { }
    }
    internal struct runtime_error { }
    internal struct system_error { }
}

/// <summary>A reader over one clip: count of files at 12, 512-byte file names from 16.</summary>
[StructLayout(LayoutKind.Sequential, Size = 528)]
internal struct VideoReader { }

/// <summary>What a reader finds in a clip, before it is flattened into a VDVideoInfo.</summary>
[StructLayout(LayoutKind.Sequential, Size = 4648)]
internal struct VDMovieDesc { }

/// <summary>
/// The flat details block: codec count at 0, duration at 4, bit rate at 8, file size at 16,
/// maker and model at 24 and 28, date at 32, then up to eight 576-byte VDCodecInfo records.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4648)]
internal struct VDVideoInfo { }

internal struct VDCodecInfo { }
internal struct VDCodecDesc { }
internal struct VDVideoDesc { }
internal struct VDAudioDesc { }
internal struct VDLogger { }
internal struct VDLogging { }
internal struct VDTimer { }
internal struct VDException { }

/// <summary>The part of a clip to keep, in milliseconds from its start.</summary>
internal struct VDTrimDetails
{
    public ulong startMs;
    public ulong endMs;
}

internal struct FormatDetails { }
internal struct CodecDetails { }
internal struct gcroot { }
internal struct _GUID { }
internal struct _SECURITY_ATTRIBUTES { }
internal struct _EXCEPTION_POINTERS { }
internal struct _s__ThrowInfo { }
