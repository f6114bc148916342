using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using CrtImplementationDetails;

internal enum __enative_startup_state
{
    __uninitialized,
    __initializing,
    __initialized
}

/// <summary>
/// The members of Module1 that its decompiled half names but does not hold: the library's
/// globals, the splitter entry, the details-block readers, and the C++ runtime's start-up helpers.
/// </summary>
internal partial class Module1
{
    /// <summary>
    /// The percentage of the running stage and the abort flag are the native half's own globals:
    /// it sets the first as it encodes and ends its work once the second is set.
    /// </summary>
    internal unsafe static ref double g_percentage => ref *getPercentageAddress();
    internal static int g_pulldown_pattern;
    internal unsafe static ref int g_received_sigterm => ref *getReceivedSigtermAddress();
    internal static int g_jm_max_frames = -1;
    internal static long g_default_filesize;
    internal static int hGlobalPipe;
    internal static bool g_ffmpeg_registered;
    internal static bool g_logging_enabled;

    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    private unsafe static extern double* getPercentageAddress();

    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    private unsafe static extern int* getReceivedSigtermAddress();

    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal unsafe static extern int createThumbnail(sbyte* infile, sbyte* outfile, int width, int height);

    /// <summary>
    /// Splits a clip into its elementary video and its audio; trim points to a VDTrimDetails, or
    /// is 0 to keep the whole clip. Returns -1 when the clip can't be read.
    /// </summary>
    internal unsafe static int split_mts_with_trim(sbyte* file_name, int nSeqSize, sbyte* videofilename, sbyte* audiofilename, nint trim)
    {
        VideoReader reader;
        VideoReaderCtor(&reader, file_name, nSeqSize, null);
        if (VideoReaderGetCount(&reader) == 0)
        {
            return -1;
        }
        VideoReaderSplitTrimmed(&reader, videofilename, audiofilename, (VDTrimDetails*)trim);
        return 0;
    }

    /// <summary>Duration in milliseconds, at offset 4 of the details block.</summary>
    internal unsafe static int GetVideoInfoDuration(VDVideoInfo* info)
    {
        return *(int*)((byte*)info + 4);
    }

    /// <summary>Bit rate, at offset 8 of the details block.</summary>
    internal unsafe static int GetVideoInfoBitRate(VDVideoInfo* info)
    {
        return *(int*)((byte*)info + 8);
    }

    /// <summary>Allocates a native buffer, freed with delete.</summary>
    internal unsafe static void* AllocateBuffer(uint size)
    {
        return @new(size);
    }

    internal static void _conversionCleanup()
    {
        hGlobalPipe = 0;
        g_received_sigterm = 0;
    }

    // C++ runtime start-up and shutdown state.
    internal static bool defaultDomainInitializedPerProcess;
    internal static bool defaultDomainEntered;
    internal static bool defaultDomainInitializedNative;
    internal static bool defaultDomainInitializedNativeFromCctor;
    internal static int allDomainsCount;
    internal static uint __exit_list_size;
    internal unsafe static delegate*<void>* __onexitbegin_m;
    internal unsafe static delegate*<void>* __onexitend_m;
    internal static uint __native_dllmain_reason = uint.MaxValue;
    internal static uint __native_vcclrit_reason = uint.MaxValue;
    internal static __enative_startup_state __native_startup_state;

    /// <summary>Whether this module has per-process initialization.</summary>
    internal static bool HasPerProcess()
    {
        return true;
    }

    /// <summary>Whether this module has native initialization.</summary>
    internal static bool HasNative()
    {
        return true;
    }

    internal unsafe static void RunInitializers(LanguageSupport* self)
    {
        if (HasNative() && !defaultDomainInitializedNative)
        {
            InitializeDefaultAppDomain(self);
        }
        InitializeUninitializer(self);
        defaultDomainInitializedPerProcess = true;
        defaultDomainEntered = true;
    }

    internal static void InitializeNative()
    {
        __native_startup_state = __enative_startup_state.__initialized;
        defaultDomainInitializedNativeFromCctor = true;
        defaultDomainInitializedNative = true;
    }

    internal unsafe static void UninitializeDefaultDomain()
    {
        UninitializeDefaultDomainCallback(null);
    }

    internal unsafe static void StoreLockObject(object value)
    {
        lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
    }

    internal unsafe static object GetLockObject()
    {
        return lockHandle == null ? null : GCHandle.FromIntPtr(new IntPtr(lockHandle)).Target;
    }

    internal unsafe static void FreeLockObject()
    {
        if (lockHandle != null)
        {
            GCHandle.FromIntPtr(new IntPtr(lockHandle)).Free();
            lockHandle = null;
        }
    }

    /// <summary>Runs the appdomain's exit list, last registered first, then frees it.</summary>
    internal unsafe static void _app_exit_callback()
    {
        RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain);
    }

    /// <summary>Runs the process exit list, last registered first, then frees it.</summary>
    internal unsafe static void _exit_callback()
    {
        RunExitList(ref __onexitbegin_m, ref __onexitend_m);
    }

    private unsafe static void RunExitList(ref delegate*<void>* encodedBegin, ref delegate*<void>* encodedEnd)
    {
        if (encodedBegin == null)
        {
            return;
        }
        delegate*<void>* begin = (delegate*<void>*)DecodePointer(encodedBegin);
        delegate*<void>* end = (delegate*<void>*)DecodePointer(encodedEnd);
        while (--end >= begin)
        {
            if (*end != null)
            {
                (*end)();
            }
        }
        Marshal.FreeHGlobal(new IntPtr(begin));
        encodedBegin = null;
        encodedEnd = null;
    }

    /// <summary>Destroys a map: every node below the root.</summary>
    internal unsafe static void TreeEraseAll(std._Tree* self)
    {
        TreeErase(self, *TreeRoot(self));
    }

    /// <summary>Assigns _Count characters of _Right from _Roff to the wide string self.</summary>
    internal unsafe static std.wstring* WideStringAssign(std.wstring* self, std.wstring* _Right, uint _Roff, uint _Count)
    {
        uint size = WideStringSize(_Right) - _Roff;
        if (_Count < size)
        {
            size = _Count;
        }
        char* source = (8u <= *((uint*)((byte*)_Right + 20))) ? (char*)(*(int*)_Right) : (char*)_Right;
        if (8u <= size)
        {
            *(int*)self = (int)WideCharAllocate(null, size + 1);
            *(int*)((byte*)self + 20) = (int)size;
        }
        char* buffer = (8u <= *((uint*)((byte*)self + 20))) ? (char*)(*(int*)self) : (char*)self;
        wmemmove(buffer, source + _Roff, size);
        WideStringEos(self, size);
        return self;
    }

    /// <summary>Allocates _Count map nodes of 48 bytes.</summary>
    internal unsafe static void* AllocateNodes(uint _Count, int __unnamed001)
    {
        return @new(_Count * 48u);
    }

    /// <summary>Allocates _Count wide characters.</summary>
    internal unsafe static void* AllocateWideChars(uint _Count, int __unnamed001)
    {
        return @new(_Count * 2u);
    }

    /// <summary>Moves a map iterator to the next node in key order.</summary>
    internal unsafe static void IteratorAdvance(std._Tree_unchecked_const_iterator* self)
    {
        std._Tree_nod._Node* node = IteratorNode(self);
        if (*NodeIsNil(node) != 0)
        {
            return;
        }
        if (*NodeIsNil(*NodeRight(node)) == 0)
        {
            node = *NodeRight(node);
            while (*NodeIsNil(*NodeLeft(node)) == 0)
            {
                node = *NodeLeft(node);
            }
        }
        else
        {
            std._Tree_nod._Node* parent;
            while (*NodeIsNil(parent = *NodeParent(node)) == 0 && node == *NodeRight(parent))
            {
                node = parent;
            }
            node = parent;
        }
        *(int*)self = (int)node;
    }
}
