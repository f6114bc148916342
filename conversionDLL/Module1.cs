/*
 * Wraps a native video conversion library for managed callers and carries the startup and shutdown
 * support that a mixed native and managed module needs. Most members are imports of native
 * functions, or thin wrappers that store shared progress, pulldown, file size and abort values in
 * static fields. A second group reads and writes native string, map tree, locale and exception
 * objects directly by byte offset, treating pointers as 4-byte ints, so each helper depends on one
 * fixed memory layout. Module loading goes through Initialize, which raises allDomainsCount before
 * RunInitializers, while DomainUnload and Cleanup lower it and run the process-wide teardown when
 * it reaches zero. Exit callbacks live in HGlobal arrays whose begin and end pointers are kept
 * encoded. _initatexit_m or _initatexit_app_domain must create a list and take a lock reference
 * before _atexit_helper can append to it under the reference-counted module lock.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using CrtImplementationDetails;

internal partial class Module1
{
    /// <summary>
    /// DomainUnload sets this to 1 with Interlocked.Exchange, and only the call that sees the old
    /// value 0 runs cleanup, so repeated unload notifications for one domain do nothing.
    /// ResetCurrentDomainUninitialized puts it back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int currentDomainUninitialized;

    /// <summary>
    /// Each Progress.State field starts at NotStarted, and a matching Reset method below returns it
    /// there.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress.State initializedPerAppDomain;

    [FixedAddressValueType]
    internal static bool isDefaultDomain;

    [FixedAddressValueType]
    internal static Progress.State initializedNative;

    /// <summary>
    /// DomainUnload runs cleanup only when this is nonzero, so a domain that never finished
    /// initializing skips _app_exit_callback and the allDomainsCount decrement.
    /// ResetCurrentDomainInitialized clears it.
    /// </summary>
    [FixedAddressValueType]
    internal static int currentDomainInitialized;

    [FixedAddressValueType]
    internal static Progress.State initializedPerProcess;

    [FixedAddressValueType]
    internal static Progress.State initializedVtables;

    /// <summary>
    /// Capacity of the per-domain exit list, counted in 4-byte slots rather than bytes.
    /// _initatexit_app_domain sets it to 32 for a 128-byte block, and _atexit_helper raises it
    /// whenever it grows the block.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    /// <summary>
    /// The begin and end of the per-domain exit list are stored in EncodePointer form, never as raw
    /// addresses. Equal begin and end values mean the list is empty, which is how
    /// _initatexit_app_domain leaves it.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitbegin_app_domain;

    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitend_app_domain;

    /// <summary>
    /// Holds the raw IntPtr value of a GCHandle. GetLockHandle turns a non-null value back into a
    /// GCHandle with GCHandle.FromIntPtr, and SetLockObject and AddLockReference set it to null
    /// before a new lock object is stored.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static void* lockHandle;

    /// <summary>
    /// Counts the holders of the module lock. AddLockReference raises it, and RemoveLockReference
    /// and ReleaseLock lower it and call FreeLockObject when it reaches exactly 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int lockReferenceCount;

    /// <summary>
    /// DecodePointer and EncodePointer are the Windows calls that mix a pointer with a
    /// process-specific value and reverse it. Every exit-list pointer here is decoded before use
    /// and encoded again before it is stored, so raw and encoded values must never be mixed.
    /// </summary>
    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall)]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* DecodePointer(void* Ptr);

    [DllImport("MSVCR100.dll", CallingConvention = CallingConvention.Cdecl)]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* _encoded_null();

    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* EncodePointer(void* Ptr);

    /// <summary>
    /// Called by LocaleCopy after the facet pointer has been copied, so the shared facet's
    /// reference count matches the number of locales that point to it.
    /// </summary>
    [DllImport("MSVCP100.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void FacetIncref(std.locale.facet* p0);

    [DllImport("MSVCP100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern void ThrowLengthError(sbyte* p0);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal unsafe static extern int VideoReaderSplit(VideoReader* p0, sbyte* p1, int p2, int p3, int p4, int p5, [MarshalAs(UnmanagedType.U1)] bool p6, [MarshalAs(UnmanagedType.U1)] bool p7);

    /// <summary>
    /// Win32 CloseHandle returns a nonzero int on success and zero on failure, and SetLastError
    /// lets Marshal.GetLastWin32Error report the cause.
    /// </summary>
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int CloseHandle(void* hObject);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int GetVideoInfoWidth(VDVideoInfo* info);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal unsafe static extern int GetVideoInfoHeight(VDVideoInfo* info);

    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void MovieDescToVideoInfo(VDMovieDesc* desc, VDVideoInfo* info);

    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal unsafe static extern void VideoReaderGetMovieDesc(VideoReader* reader, VDMovieDesc* desc);

    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern VDMovieDesc* MovieDescCtor(VDMovieDesc* desc);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal unsafe static extern VideoReader* VideoReaderCtor(VideoReader* p0, sbyte* p1, [MarshalAs(UnmanagedType.U1)] bool p2, VDLogger* p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void GetSequenceFileNative(sbyte* p0, int p1, sbyte* p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void CodecDescDtor(VDCodecDesc* p0);

    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void VideoReaderSplitTrimmed(VideoReader* reader, sbyte* videofilename, sbyte* audiofilename, VDTrimDetails* trim);

    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern VideoReader* VideoReaderCtor(VideoReader* reader, sbyte* file_name, int nSeqSize, VDLogger* logger);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static extern bool verify();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void init_wrap_decode(sbyte* p0, sbyte* p1);

    /// <summary>
    /// Win32 CreateNamedPipeA takes an ANSI pipe name and returns the pipe handle as a raw pointer;
    /// a handle obtained this way is released with CloseHandle.
    /// </summary>
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* CreateNamedPipeA(sbyte* p0, uint p1, uint p2, uint p3, uint p4, uint p5, uint p6, _SECURITY_ATTRIBUTES* p7);

    /// <summary>
    /// C runtime strncmp compares at most count bytes and stops at the first zero byte, returning a
    /// negative, zero or positive int.
    /// </summary>
    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int strncmp(sbyte* string1, sbyte* string2, uint count);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int wrap_decode(sbyte* p0, sbyte* p1);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal unsafe static extern void SetNativeFlag(int p0);

    /// <summary>
    /// global_init calls the three FFmpeg registration functions in the order avcodec, avdevice,
    /// avformat, once per process.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("avformat-52.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern void av_register_all();

    [DllImport("avdevice-52.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern void avdevice_register_all();

    [DllImport("avcodec-52.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern void avcodec_register_all();

    /// <summary>
    /// setDemoCutoffSize forwards its argument to this import unchanged.
    /// </summary>
    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal unsafe static extern void setDemoCutoff(uint nCutoffMS);

    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal unsafe static extern void internal_log(sbyte* text);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void LoggingCtor(VDLogging* p0);

    [DllImport("MSVCP100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern void ThrowOutOfRange(sbyte* p0);

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern void __CxxUnregisterExceptionObject(void* p0, int p1);

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int __CxxQueryExceptionSize();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern int __CxxDetectRethrow(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int __CxxRegisterExceptionObject(void* p0, void* p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    /// <summary>
    /// C++ operator new from the C runtime, taking a byte count as a 32-bit unsigned size.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern void* @new(uint size);

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern std.exception* ExceptionCtor(std.exception* p0, std.exception* p1);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern void FreeNative(void* ptr);

    /// <summary>
    /// The C runtime memmove copies a byte count and handles overlapping ranges, which wmemmove and
    /// CharTraitsMove rely on after converting their char counts to bytes.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern void* memmove(void* dest, void* src, uint count);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("MSVCP100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern void __ExceptionPtrCopy(void* p0, void* p1);

    /// <summary>
    /// C++ operator delete. The string, tree node and format context helpers below hand their heap
    /// blocks to this call.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern void delete(void* ptr);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    internal unsafe static extern void ExceptionDtor(std.exception* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern std.exception* ExceptionCtor(std.exception* p0, sbyte** p1);

    /// <summary>
    /// Raises a native C++ exception from an exception object and its throw information, using the
    /// stdcall convention.
    /// </summary>
    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

    /// <summary>
    /// createVideoConverter returns an untyped pointer of the same void* type that encode_to_avchd,
    /// setConverterAppending, setConverterTrimPoints and freeVideoConverter take as their first
    /// argument, so that pointer is created once and then passed to each of them.
    /// </summary>
    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal unsafe static extern int encode_to_avchd(void* converter);

    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void setConverterAppending(void* converter, [MarshalAs(UnmanagedType.U1)] bool bAppending);

    /// <summary>
    /// Returns a VDTrimDetails structure by value. Both times are 64-bit unsigned values.
    /// </summary>
    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal unsafe static extern VDTrimDetails setConverterTrimPoints(void* converter, ulong startMs, ulong endMs);

    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal unsafe static extern void freeVideoConverter(void* converter);

    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* createVideoConverter(sbyte* infile, sbyte* outfile, void* logger);

    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void end_file_logging();

    /// <summary>
    /// start_file_logging takes a zero-terminated ANSI file name and returns an int;
    /// end_file_logging takes no argument.
    /// </summary>
    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int start_file_logging(sbyte* filename);

    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal unsafe static extern void clear_log();

    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal unsafe static extern sbyte* get_log_raw();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern sbyte* getDateTimeShortString(ulong datetime);

    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal unsafe static extern sbyte* getDateTimeLongString(ulong datetime);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal unsafe static extern int detectPulldown(sbyte* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int getModelPulldown(uint makerCode, uint modelCode);

    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern sbyte* getModelName(uint makerCode, uint modelCode);

    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal unsafe static extern sbyte* getMakerName(uint makerCode);

    /// <summary>
    /// Every dllAsf function from here down, except dllAsfSetProcessPath and dllAsfCreate, takes as
    /// its first argument the int muxer that dllAsfCreate returns, and dllAsfRelease takes that
    /// same int.
    /// </summary>
    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal unsafe static extern void dllAsfSetTitle(int muxer, sbyte* title);

    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal unsafe static extern void dllAsfSetTrimDetails(int muxer, VDTrimDetails* trim);

    /// <summary>
    /// bShow is marshalled as a single byte, and datetime is the same 64-bit unsigned type that
    /// getDateTimeShortString and getDateTimeLongString take.
    /// </summary>
    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal unsafe static extern void dllAsfSetShowTimeCode(int muxer, [MarshalAs(UnmanagedType.U1)] bool bShow, int maker, int model, ulong datetime, sbyte* setupFile);

    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern void dllAsfSetAppending(int muxer, [MarshalAs(UnmanagedType.U1)] bool bAppending);

    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void dllAsfSetDOFAdjustment(int muxer, [MarshalAs(UnmanagedType.U1)] bool bAdjustment);

    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void dllAsfSetPulldown(int muxer, [MarshalAs(UnmanagedType.U1)] bool bPulldown);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void dllAsfSetVideoType(int muxer, int videoType);

    /// <summary>
    /// Four quality settings go to the muxer as plain ints in the order complexity, qp,
    /// maxKeyFrameDist, numBFrames; no range is checked on the managed side.
    /// </summary>
    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern void dllAsfSetQuality(int muxer, int complexity, int qp, int maxKeyFrameDist, int numBFrames);

    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void dllAsfSetDisplaySize(int muxer, int width, int height);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern void dllAsfSetTopFrameFirst(int muxer, [MarshalAs(UnmanagedType.U1)] bool b);

    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern void dllAsfSetDeinterlaceType(int muxer, int nType);

    /// <summary>
    /// The yuv, wav and outfile arguments are zero-terminated ANSI strings; the result is an int.
    /// </summary>
    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int dllAsfConvert(int muxer, sbyte* yuv, sbyte* wav, VDVideoInfo* info, sbyte* outfile);

    /// <summary>
    /// Unlike the other dllAsf imports this one takes no muxer, only a path, a port number and a
    /// start flag marshalled as one byte.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal unsafe static extern int dllAsfSetProcessPath(sbyte* path, int port, [MarshalAs(UnmanagedType.U1)] bool bStart);

    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal static extern void dllAsfEndFullConversion(int muxer);

    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void dllAsfInitFullConversion(int muxer);

    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void dllAsfRelease(int muxer);

    /// <summary>
    /// Returns the int handle used by every muxer call above.
    /// </summary>
    [DllImport("conversionDLL", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int dllAsfCreate();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* AllocateNative(uint size);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal unsafe static extern void* _getFiberPtrId();

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _amsg_exit(int p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __security_init_cookie();

    /// <summary>
    /// Win32 Sleep pauses the calling thread for the given number of milliseconds.
    /// </summary>
    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(uint dwMilliseconds);

    /// <summary>
    /// Shuts down the C runtime without ending the process. UninitializeDefaultDomainCallback calls
    /// it only when defaultDomainInitializedNativeFromCctor is set.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void _cexit();

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal unsafe static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    [DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void terminate();

    /// <summary>
    /// The object's own address is returned as the text pointer, so the text must begin at offset 0
    /// of VDException.
    /// </summary>
    internal unsafe static sbyte* VDExceptionText(VDException* self)
    {
        return (sbyte*)self;
    }


    /// <summary>
    /// Copies _Rhs into self through __ExceptionPtrCopy and returns self, so assignments can be
    /// chained.
    /// </summary>
    [SpecialName]
    internal unsafe static std._Exception_ptr* ExceptionPtrAssign(std._Exception_ptr* self, std._Exception_ptr* _Rhs)
    {
        __ExceptionPtrCopy(self, _Rhs);
        return self;
    }

    /// <summary>
    /// Because memmove is used, the source and destination ranges may overlap.
    /// </summary>
    internal unsafe static char* wmemmove(char* _S1, char* _S2, uint _N)
    {
        // memmove counts bytes, so the char count is doubled. 5 chars move 10 bytes.
        return (char*)memmove(_S1, _S2, _N << 1);
    }

    /// <summary>
    /// Same byte conversion as wmemmove: a count of 3 chars moves 6 bytes.
    /// </summary>
    internal unsafe static char* CharTraitsMove(char* _First1, char* _First2, uint _Count)
    {
        return (char*)memmove(_First1, _First2, _Count << 1);
    }

    /// <summary>
    /// Copies a single 16-bit char through a short, so both pointers must address at least 2 bytes.
    /// </summary>
    internal unsafe static void CharTraitsAssignWide(char* _Left, char* _Right)
    {
        *(short*)_Left = *(short*)_Right;
    }

    internal unsafe static void CharTraitsAssignNarrow(sbyte* _Left, sbyte* _Right)
    {
        *_Left = *_Right;
    }

    /// <summary>
    /// Adoption does nothing for this iterator base; both arguments are ignored.
    /// </summary>
    internal unsafe static void IteratorBase0Adopt(std._Iterator_base0* self, void* parent)
    {
    }

    internal unsafe static void IteratorBase12Adopt(std._Iterator_base12* self, std._Container_base12* _Parent)
    {
        // The owner word is copied only when a parent exists. A null parent leaves self unchanged.
        if (_Parent != null)
        {
            *(int*)self = *(int*)_Parent;
        }
    }

    /// <summary>
    /// Returns self without copying anything from other, and the char, wchar and pair allocator
    /// overloads below do the same, since no allocator state is written here.
    /// </summary>
    [SpecialName]
    internal unsafe static std.allocator* AllocatorAssign(std.allocator* self, std.allocator* other)
    {
        return self;
    }

    /// <summary>
    /// The runtime_error, system_error and ios_base.failure destructors all cast self to
    /// std.exception and call ExceptionDtor, which requires the exception base to start at offset 0
    /// of each type.
    /// </summary>
    internal unsafe static void RuntimeErrorDtor(std.runtime_error* self)
    {
        ExceptionDtor((std.exception*)self);
    }

    [SpecialName]
    internal unsafe static std.locale* LocaleCopy(std.locale* self, std.locale* _Right)
    {
        // The facet pointer is the first 4-byte word of a locale, and it is the only word copied
        // into self.
        int facet = *(int*)_Right;
        *(int*)self = facet;
        // The facet pointer is copied and its reference count is raised, so both locales share one
        // facet.
        FacetIncref((std.locale.facet*)facet);

        return self;
    }

    internal unsafe static void SystemErrorDtor(std.system_error* self)
    {
        ExceptionDtor((std.exception*)self);
    }

    internal unsafe static void IosFailureDtor(std.ios_base.failure* self)
    {
        ExceptionDtor((std.exception*)self);
    }

    internal unsafe static VDTimer* TimerCtor(VDTimer* self, uint time)
    {
        // Sets the limit at offset 8 and zeroes the two counters at offsets 0 and 4.
        int* value = (int*)((byte*)self + 8);
        *value = (int)time;
        *(int*)((byte*)self + 4) = 0;
        *(int*)self = 0;
        return self;

    }

    /// <summary>
    /// Writes one byte at offset 16, the same byte that LoggerIsEnabled reads, so disabling here
    /// still reports enabled while g_logging_enabled is set.
    /// </summary>
    internal unsafe static void LoggerSetEnabled(VDLogger* self, [MarshalAs(UnmanagedType.U1)] bool enabled)
    {
        *(bool*)((byte*)self + 16) = enabled;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool LoggerIsEnabled(VDLogger* self)
    {
        // Logging reports enabled if the instance flag at offset 16 is set or the global
        // g_logging_enabled is set.
        int enabled = ((*((byte*)self + 16) == 0 && !g_logging_enabled) ? 0 : 1);
        return (byte)enabled != 0;
    }

    /// <summary>
    /// Reads the double stored at offset 8 of the logger.
    /// </summary>
    internal unsafe static double LoggerGetTime(VDLogger* self)
    {
        return *(double*)((byte*)self + 8);
    }

    /// <summary>
    /// Always returns null, whatever the logger holds.
    /// </summary>
    internal unsafe static sbyte* LoggerGetName(VDLogger* self)
    {
        return null;
    }

    /// <summary>
    /// Unlike TimerCtor, which sets offset 8 from its time argument, this zeroes all three words at
    /// offsets 0, 4 and 8.
    /// </summary>
    internal unsafe static void TimerClear(VDTimer* self)
    {
        *(int*)((byte*)self + 8) = 0;
        *(int*)((byte*)self + 4) = 0;
        *(int*)self = 0;
    }

    /// <summary>
    /// The map is treated as its tree, which must sit at offset 0, and TreeEraseAll releases the
    /// nodes.
    /// </summary>
    internal unsafe static void MapDestroy(std.map* self)
    {
        TreeEraseAll((std._Tree*)self);
    }

    /// <summary>
    /// Reads the int at offset 12 of the reader.
    /// </summary>
    internal unsafe static int VideoReaderGetCount(VideoReader* self)
    {
        return *(int*)((byte*)self + 12);
    }

    internal unsafe static sbyte* VideoReaderGetFileName(VideoReader* self, int index)
    {
        // File names are fixed 512-byte slots starting at offset 16. Index 1 is at offset 528, and
        // no bound is checked against the count.
        return (sbyte*)((byte*)self + index * 512 + 16);
    }

    /// <summary>
    /// Returns the constant 1.2.
    /// </summary>
    internal static double getLibraryVersionD()
    {
        return 1.2;
    }

    /// <summary>
    /// Stores the pattern into g_pulldown_pattern as given, with no range check.
    /// </summary>
    internal static void setGlobalPulldownPattern(int pattern)
    {
        g_pulldown_pattern = pattern;
    }

    /// <summary>
    /// setPercentage and _setPercentage perform the same store into g_percentage; _getPercentage
    /// reads it back.
    /// </summary>
    internal static void setPercentage(double p)
    {
        g_percentage = p;
    }

    /// <summary>
    /// A zero denominator yields -1, the same value global_init and _setMaxFramesToProcess use for
    /// the unset state. For example, num 1 and den 4 give 25.0.
    /// </summary>
    internal static void setPercentageFrac(int num, int den)
    {
        if (den == 0)
        {
            g_percentage = -1.0;
        }
        else
        {
            // The division is done in double, so num 3 and den 8 give 37.5 without integer
            // truncation, and a negative num or den gives a negative result.
            g_percentage = (double)num * 100.0 / (double)den;
        }
    }

    /// <summary>
    /// Passes the cutoff straight to setDemoCutoff with no conversion.
    /// </summary>
    internal static void setDemoCutoffSize(uint nCutoffMS)
    {
        setDemoCutoff(nCutoffMS);
    }

    internal static void _setPercentage(double p)
    {
        g_percentage = p;
    }

    internal static double _getPercentage()
    {
        return g_percentage;
    }

    /// <summary>
    /// Sets 0.0, which differs from the -1.0 that global_init, _setMaxFramesToProcess and a zero
    /// denominator in setPercentageFrac store.
    /// </summary>
    internal static void _resetPercentage()
    {
        g_percentage = 0.0;
    }

    internal static void global_init()
    {
        // g_received_sigterm is the flag that doabort sets to 1; global_init and _conversionInit
        // set it back to 0.
        g_received_sigterm = 0;
        g_percentage = -1.0;

        // The FFmpeg registration calls run once per process. The g_ffmpeg_registered flag keeps
        // later global_init calls from repeating them, while still resetting the abort flag and the
        // percentage.
        if (!g_ffmpeg_registered)
        {
            avcodec_register_all();
            avdevice_register_all();
            av_register_all();
            g_ffmpeg_registered = true;
        }
    }

    internal unsafe static int split_mts(sbyte* file_name, int nSeqSize, sbyte* videofilename, sbyte* audiofilename)
    {
        // Splitting without a trim passes 0 as the last argument.
        return split_mts_with_trim(file_name, nSeqSize, videofilename, audiofilename, 0);
    }

    /// <summary>
    /// Both the video and audio description destructors cast self to VDCodecDesc and call
    /// CodecDescDtor, so the codec description part must start at offset 0 of each.
    /// </summary>
    internal unsafe static void VideoDescDtor(VDVideoDesc* self)
    {
        CodecDescDtor((VDCodecDesc*)self);
    }

    internal unsafe static void AudioDescDtor(VDAudioDesc* self)
    {
        CodecDescDtor((VDCodecDesc*)self);
    }

    /// <summary>
    /// All three arguments are forwarded unchanged to GetSequenceFileNative.
    /// </summary>
    internal unsafe static void getSequenceFile(sbyte* filename, int delta, sbyte* result)
    {
        GetSequenceFileNative(filename, delta, result);
    }

    /// <summary>
    /// The null check makes a call with a null context do nothing; any other pointer is handed to
    /// the C++ delete, so it must come from the matching new.
    /// </summary>
    internal unsafe static void _freeFormatContext(void* pFormatCtx)
    {
        if (pFormatCtx != null)
        {
            delete(pFormatCtx);
        }
    }

    /// <summary>
    /// Fills FormatDetails from the VDVideoInfo at ptr. Height and width come from
    /// GetVideoInfoHeight and GetVideoInfoWidth into offsets 36 and 32, the 8 bytes at ptr + 16 go
    /// to offset 40, the first int of ptr goes to offset 0, and offset 28 is zeroed. Every other
    /// field of details keeps its previous value.
    /// </summary>
    internal unsafe static void _getFormatDetails(void* ptr, FormatDetails* details)
    {
        *(int*)((byte*)details + 36) = GetVideoInfoHeight((VDVideoInfo*)ptr);
        *(int*)((byte*)details + 32) = GetVideoInfoWidth((VDVideoInfo*)ptr);
        *(long*)((byte*)details + 40) = *(long*)((byte*)ptr + 16);
        *(int*)details = *(int*)ptr;
        *(int*)((byte*)details + 28) = 0;
    }

    /// <summary>
    /// Pointers are written as 32-bit ints: the entry address at offset 8 and its name at offset
    /// 16. Seven int fields are copied, and the double at entry + 544 is multiplied by 1000 and
    /// truncated to an int, so 29.97 is stored as 29970. i is not checked against any count.
    /// </summary>
    internal unsafe static void _getCodecDetails(void* ptr, int i, CodecDetails* details)
    {
        // Codec entries are 576 bytes apart, starting at offset 40. Entry 2 is at ptr + 1192, and
        // its name pointer is the entry start plus 255.
        VDCodecInfo* codecInfo = (VDCodecInfo*)((byte*)ptr + i * 576 + 40);
        *(int*)((byte*)details + 8) = (int)codecInfo;
        *(int*)((byte*)details + 16) = (int)((byte*)codecInfo + 255);
        *(int*)((byte*)details + 36) = *(int*)((byte*)codecInfo + 528);
        *(int*)((byte*)details + 60) = *(int*)((byte*)codecInfo + 532);
        *(int*)((byte*)details + 64) = *(int*)((byte*)codecInfo + 536);
        *(int*)((byte*)details + 24) = *(int*)((byte*)codecInfo + 524);
        *(int*)((byte*)details + 20) = *(int*)((byte*)codecInfo + 520);
        *(int*)((byte*)details + 40) = *(int*)((byte*)codecInfo + 556);
        *(int*)((byte*)details + 44) = *(int*)((byte*)codecInfo + 560);
        *(int*)((byte*)details + 52) = (int)(*(double*)((byte*)codecInfo + 544) * 1000.0);
    }

    /// <summary>
    /// Clears hGlobalPipe and the abort flag, but leaves g_percentage as it was, unlike
    /// global_init.
    /// </summary>
    internal unsafe static void _conversionInit()
    {
        hGlobalPipe = 0;
        g_received_sigterm = 0;
    }

    /// <summary>
    /// Besides storing the frame limit, this resets g_percentage to -1.0.
    /// </summary>
    internal static void _setMaxFramesToProcess(int nFrames)
    {
        g_jm_max_frames = nFrames;
        g_percentage = -1.0;
    }

    /// <summary>
    /// Stores the 64-bit size in g_default_filesize as given.
    /// </summary>
    internal static void _setFileSize(long nSize)
    {
        g_default_filesize = nSize;
    }

    /// <summary>
    /// Sets the abort flag to 1; global_init and _conversionInit are the members here that set it
    /// back to 0.
    /// </summary>
    internal static void doabort()
    {
        g_received_sigterm = 1;
    }

    /// <summary>
    /// In this layout the length is the int at offset 16, the capacity is the int at offset 20, and
    /// the first 16 bytes hold either the inline characters or the heap pointer. PairDtor,
    /// TreeErase and the destroy helpers below repeat this same sequence on the key string inside a
    /// pair.
    /// </summary>
    internal unsafe static void NarrowStringTidy(std.@string* self)
    {
        // A capacity of 16 or more means the characters live in a heap block whose pointer is in
        // the first word. Below that, they sit inline in the 16-byte buffer. After the reset the
        // string is empty, with a capacity of 15.
        if (16u <= *((uint*)((byte*)self + 20)))
        {
            delete((void*)(*(int*)self));
        }
        *(int*)((byte*)self + 20) = 15;
        *(int*)((byte*)self + 16) = 0;
        (*(sbyte*)self) = 0;
    }

    /// <summary>
    /// Self is first put into the empty inline state with capacity 7, length 0 and a zero first
    /// char, so WideStringAssign starts from a valid empty string. Position 0 with uint.MaxValue as
    /// the count copies all of _Right.
    /// </summary>
    [SpecialName]
    internal unsafe static std.wstring* WideStringCopy(std.wstring* self, std.wstring* _Right)
    {
        *(int*)((byte*)self + 20) = 7;
        *(int*)((byte*)self + 16) = 0;
        *(short*)self = 0;
        WideStringAssign(self, _Right, 0u, uint.MaxValue);

        return self;
    }

    internal unsafe static void WideStringTidy(std.wstring* self)
    {
        // For wide strings the inline limit is 8 chars, so capacity 7 marks the inline state.
        if (8u <= *((uint*)((byte*)self + 20)))
        {
            delete((void*)(*(int*)self));
        }
        *(int*)((byte*)self + 20) = 7;
        *(int*)((byte*)self + 16) = 0;
        *(short*)self = 0;
    }

    /// <summary>
    /// Returns the length in chars from offset 16, not in bytes; a string of 3 chars occupies 6
    /// bytes plus the terminator.
    /// </summary>
    internal unsafe static uint WideStringSize(std.wstring* self)
    {
        return (uint)(*(int*)((byte*)self + 16));
    }

    /// <summary>
    /// The key string sits at offset 4 of the pair and is tidied as in NarrowStringTidy; the word
    /// at offset 0 is not touched. The std.pair overload below does exactly the same.
    /// </summary>
    internal unsafe static void PairDtor(std.map_pair* self)
    {
        std.@string* key = (std.@string*)((byte*)self + 4);
        if (16u <= *((uint*)((byte*)key + 20)))
        {
            delete((void*)(*(int*)key));
        }
        *(int*)((byte*)key + 20) = 15;
        *(int*)((byte*)key + 16) = 0;
        *(sbyte*)key = 0;
    }

    internal unsafe static void PairDtor(std.pair* self)
    {
        std.@string* key = (std.@string*)((byte*)self + 4);
        if (16u <= *((uint*)((byte*)key + 20)))
        {
            delete((void*)(*(int*)key));
        }
        *(int*)((byte*)key + 20) = 15;
        *(int*)((byte*)key + 16) = 0;
        *(sbyte*)key = 0;
    }

    /// <summary>
    /// Does nothing; the argument is ignored.
    /// </summary>
    internal unsafe static void NoOpDestroy(std.di* self)
    {
    }

    [SpecialName]
    internal unsafe static std.char_allocator* AllocatorAssign(std.char_allocator* self, std.char_allocator* other)
    {
        return self;
    }

    /// <summary>
    /// Returns self unchanged and ignores the allocator, and ValDtor below is likewise empty.
    /// </summary>
    internal unsafe static std._String_val* ValCtor(std._String_val* self, std.wchar_allocator* _Al)
    {
        return self;
    }

    internal unsafe static void ValDtor(std._String_val* self)
    {
    }

    [SpecialName]
    internal unsafe static std.wchar_allocator* AllocatorAssign(std.wchar_allocator* self, std.wchar_allocator* other)
    {
        return self;
    }

    /// <summary>
    /// The end iterator holds the head node pointer from offset 4 of the tree, the same word
    /// TreeHead, TreeRoot and TreeRightmost read.
    /// </summary>
    internal unsafe static std._Tree_iterator* TreeEnd(std._Tree* self, std._Tree_iterator* result)
    {
        *(int*)result = *(int*)((byte*)self + 4);
        return result;
    }

    /// <summary>
    /// Frees the node whose pointer is at offset 4 with one delete; the nodes below it are released
    /// by TreeErase.
    /// </summary>
    internal unsafe static void ListHeadFree(std._Tree_val* self)
    {
        delete((void*)(*(int*)((byte*)self + 4)));
    }

    internal unsafe static std.pair_allocator* AllocatorCtor(std.pair_allocator* self)
    {
        return self;
    }

    /// <summary>
    /// Two iterators are equal when their first words, the node pointers, are equal;
    /// IteratorNotEquals returns the negation.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IteratorEquals(std._Tree_const_iterator* self, std._Tree_const_iterator* _Right)
    {
        return (byte)(*(int*)self == *(int*)_Right ? 1 : 0) != 0;
    }

    internal unsafe static std._Tree_nod._Node* IteratorNode(std._Tree_unchecked_const_iterator* self)
    {
        return (std._Tree_nod._Node*)(*(int*)self);
    }

    /// <summary>
    /// The size argument is ignored, because the C++ delete does not need it.
    /// </summary>
    internal unsafe static void Deallocate(std.char_allocator* self, sbyte* _Ptr, uint __unnamed001)
    {
        delete(_Ptr);
    }

    internal unsafe static void WideStringEos(std.wstring* self, uint _Newsize)
    {
        *(int*)((byte*)self + 16) = (int)_Newsize;
        char* buffer;
        // Selects the heap buffer or the inline buffer by the same capacity rule, then writes a
        // 2-byte terminator at _Newsize. With _Newsize 3, the zero goes at byte offset 6.
        if (8u <= *((uint*)((byte*)self + 20)))
        {
            buffer = (char*)(*(int*)self);
        }
        else
        {
            buffer = (char*)self;
        }
        *(short*)(_Newsize * 2 + (uint)buffer) = 0;
    }

    internal unsafe static void Deallocate(std.wchar_allocator* self, char* _Ptr, uint __unnamed001)
    {
        delete(_Ptr);
    }

    /// <summary>
    /// The stored pair starts at offset 12, after the left, parent and right links at offsets 0, 4
    /// and 8 that NodeLeft, NodeParent and NodeRight return.
    /// </summary>
    internal unsafe static std.map_pair* NodeValue(std._Tree_nod._Node* _Pnode)
    {
        return (std.map_pair*)((byte*)_Pnode + 12);
    }

    [SpecialName]
    internal unsafe static std.pair_allocator* AllocatorAssign(std.pair_allocator* self, std.pair_allocator* other)
    {
        return self;
    }

    internal unsafe static void Deallocate(std.node_allocator* self, std._Tree_nod._Node* _Ptr, uint __unnamed001)
    {
        delete(_Ptr);
    }

    /// <summary>
    /// Only the node pointer is stored; _Plist is ignored. The const and unchecked iterator
    /// constructors below work the same way.
    /// </summary>
    internal unsafe static std._Tree_iterator* IteratorCtor(std._Tree_iterator* self, std._Tree_nod._Node* _Pnode, std._Tree_val* _Plist)
    {
        *(int*)self = (int)_Pnode;
        return self;
    }

    /// <summary>
    /// Returns the constant 2147483646, one less than the 2147483647 that WideAllocatorMaxSize
    /// returns.
    /// </summary>
    internal unsafe static uint WideStringMaxSize(std.wstring* self)
    {
        return 2147483646u;
    }

    /// <summary>
    /// Returns the head node's address, which is also the address of its left link at offset 0.
    /// TreeRoot adds 4 to reach the head's parent link and TreeRightmost adds 8 to reach its right
    /// link.
    /// </summary>
    internal unsafe static std._Tree_nod._Node** TreeHead(std._Tree* self)
    {
        return (std._Tree_nod._Node**)(*(int*)((byte*)self + 4));
    }

    internal unsafe static std._Tree_nod._Node** TreeRoot(std._Tree* self)
    {
        return (std._Tree_nod._Node**)(*(int*)((byte*)self + 4) + 4);
    }

    /// <summary>
    /// Byte 44 of a node is its color and byte 45 its nil flag, both after the 32-byte value that
    /// starts at offset 12. TreeErase stops at any node whose byte 45 is nonzero.
    /// </summary>
    internal unsafe static sbyte* NodeColor(std._Tree_nod._Node* _Pnode)
    {
        return (sbyte*)((byte*)_Pnode + 44);
    }

    internal unsafe static sbyte* NodeIsNil(std._Tree_nod._Node* _Pnode)
    {
        return (sbyte*)((byte*)_Pnode + 45);
    }

    internal unsafe static std._Tree_nod._Node** NodeLeft(std._Tree_nod._Node* _Pnode)
    {
        return (std._Tree_nod._Node**)_Pnode;
    }

    internal unsafe static std._Tree_nod._Node** NodeParent(std._Tree_nod._Node* _Pnode)
    {
        return (std._Tree_nod._Node**)((byte*)_Pnode + 4);
    }

    internal unsafe static std._Tree_nod._Node** NodeRight(std._Tree_nod._Node* _Pnode)
    {
        return (std._Tree_nod._Node**)((byte*)_Pnode + 8);
    }

    internal unsafe static std._Tree_nod* TreeValCtor(std._Tree_nod* self, std.less* _Parg, std.pair_allocator* _Al)
    {
        return self;
    }

    /// <summary>
    /// The node count goes to AllocateNodes with 0 as the second argument.
    /// </summary>
    internal unsafe static std._Tree_nod._Node* NodeAllocate(std.node_allocator* self, uint _Count)
    {
        return (std._Tree_nod._Node*)AllocateNodes(_Count, 0);
    }

    internal unsafe static std._Tree_const_iterator* IteratorCtor(std._Tree_const_iterator* self, std._Tree_nod._Node* _Pnode, std._Tree_val* _Plist)
    {
        *(int*)self = (int)_Pnode;
        return self;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IteratorNotEquals(std._Tree_const_iterator* self, std._Tree_const_iterator* _Right)
    {
        return (byte)((byte)(*(int*)self == *(int*)_Right ? 1 : 0) == 0 ? 1 : 0) != 0;
    }

    /// <summary>
    /// The char count goes to AllocateWideChars with 0 as the second argument.
    /// </summary>
    internal unsafe static char* WideCharAllocate(std.wchar_allocator* self, uint _Count)
    {
        return (char*)AllocateWideChars(_Count, 0);
    }

    internal unsafe static uint WideAllocatorMaxSize(std.wchar_allocator* self)
    {
        return 2147483647u;
    }

    /// <summary>
    /// The right subtree is erased recursively and the left spine iteratively, which limits the
    /// recursion depth. The byte at offset 45 marks the nil sentinel, which is never freed.
    /// </summary>
    internal unsafe static void TreeErase(std._Tree* self, std._Tree_nod._Node* _Rootnode)
    {
        std._Tree_nod._Node* next = _Rootnode;
        // A nil root returns at once, so erasing an empty tree or a nil child does nothing.
        if ((*(sbyte*)((byte*)_Rootnode + 45)) != 0)
        {
            return;
        }

        while (true)
        {
            // Only right subtrees recurse. For a node A whose left child is a leaf B and whose
            // right link is nil, the recursion on A's right returns at once, A is freed, the loop
            // moves to B, B is freed, and the nil left link of B ends the loop.
            TreeErase(self, (std._Tree_nod._Node*)(*(int*)((byte*)next + 8)));
            // The left link is read before the node is deleted, because the node's memory is gone
            // after delete.
            next = (std._Tree_nod._Node*)(*(int*)next);
            // The key string is freed at offset 12 + 4 inside the node before the node itself is
            // deleted.
            std.map_pair* value = (std.map_pair*)((byte*)_Rootnode + 12);
            std.@string* key = (std.@string*)((byte*)value + 4);
            if (16u <= *((uint*)((byte*)key + 20)))
            {
                delete((void*)(*(int*)key));
            }
            *(int*)((byte*)key + 20) = 15;
            *(int*)((byte*)key + 16) = 0;
            *(sbyte*)key = 0;
            delete(_Rootnode);
            _Rootnode = next;
            // The loop continues down the left spine until the next node is the nil sentinel.
            if ((*(sbyte*)((byte*)next + 45)) == 0)
            {
                continue;
            }

            break;
        }
    }

    internal unsafe static std._Tree_nod._Node** TreeRightmost(std._Tree* self)
    {
        return (std._Tree_nod._Node**)(*(int*)((byte*)self + 4) + 8);
    }

    internal unsafe static std.dv* NodeAllocatorCtor(std.dv* self, std.less _Parg)
    {
        return self;
    }

    /// <summary>
    /// Advances through IteratorAdvance and returns self, so the iterator itself is changed, as
    /// with a prefix increment.
    /// </summary>
    internal unsafe static std._Tree_const_iterator* IteratorIncrement(std._Tree_const_iterator* self)
    {
        IteratorAdvance((std._Tree_unchecked_const_iterator*)self);
        return self;
    }

    internal unsafe static std._Tree_unchecked_const_iterator* IteratorCtor(std._Tree_unchecked_const_iterator* self, std._Tree_nod._Node* _Pnode, std._Tree_val* _Plist)
    {
        *(int*)self = (int)_Pnode;
        return self;
    }

    /// <summary>
    /// Exchanges two single bytes through a temporary.
    /// </summary>
    internal unsafe static void CharSwap(sbyte* _Left, sbyte* _Right)
    {
        sbyte temp = *_Left;
        *_Left = *_Right;
        *_Right = temp;
    }

    /// <summary>
    /// Returns its argument unchanged, as Forward below does for a char pointer.
    /// </summary>
    internal unsafe static std.map_pair* AddressOf(std.map_pair* _Val)
    {
        return _Val;
    }

    /// <summary>
    /// The allocator argument is ignored; only the key string at offset 4 of the pair is released
    /// and reset.
    /// </summary>
    internal unsafe static void DestroyValue(std.pair_allocator* _Alval, std.map_pair* _Pdest)
    {
        std.@string* key = (std.@string*)((byte*)_Pdest + 4);
        if (16u <= *((uint*)((byte*)key + 20)))
        {
            delete((void*)(*(int*)key));
        }
        *(int*)((byte*)key + 20) = 15;
        *(int*)((byte*)key + 16) = 0;
        (*(sbyte*)key) = 0;
    }

    /// <summary>
    /// Returns self without reading other.
    /// </summary>
    internal unsafe static std.node_allocator* AllocatorRebind(std.node_allocator* self, std.pair_allocator* other)
    {
        return self;
    }

    /// <summary>
    /// Same release as DestroyValue; the allocator is not used and the pair's memory is not freed.
    /// </summary>
    internal unsafe static void AllocatorDestroy(std.pair_allocator* self, std.map_pair* _Ptr)
    {
        std.@string* key = (std.@string*)((byte*)_Ptr + 4);
        if (16u <= *((uint*)((byte*)key + 20)))
        {
            delete((void*)(*(int*)key));
        }
        *(int*)((byte*)key + 20) = 15;
        *(int*)((byte*)key + 16) = 0;
        (*(sbyte*)key) = 0;
    }

    internal unsafe static sbyte* Forward(sbyte* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Releases the key string of the pair in place and leaves the pair's own memory allocated.
    /// </summary>
    internal unsafe static void DestroyPair(std.map_pair* _Ptr)
    {
        std.@string* key = (std.@string*)((byte*)_Ptr + 4);
        if (16u <= *((uint*)((byte*)key + 20)))
        {
            delete((void*)(*(int*)key));
        }
        *(int*)((byte*)key + 20) = 15;
        *(int*)((byte*)key + 16) = 0;
        (*(sbyte*)key) = 0;
    }

    /// <summary>
    /// Returns self in both cases, even after bit 0 has caused self to be deleted.
    /// </summary>
    internal unsafe static void* PairScalarDeletingDtor(std.map_pair* self, uint flags)
    {
        std.@string* key = (std.@string*)((byte*)self + 4);
        if (16u <= *((uint*)((byte*)key + 20)))
        {
            delete((void*)(*(int*)key));
        }

        *(int*)((byte*)key + 20) = 15;
        *(int*)((byte*)key + 16) = 0;
        (*(sbyte*)key) = 0;

        // Bit 0 of flags requests freeing self after destruction. Without it, only the key string
        // is released.
        if ((flags & 1u) != 0)
        {
            delete(self);
        }

        return self;
    }

    internal unsafe static sbyte* String2CharPtr(string s, sbyte* buffer)
    {
        // Copies the ANSI form of s, including its terminating zero, into buffer. The caller must
        // supply at least three bytes a character plus 1, because no bound is checked.
        sbyte* ansi = (sbyte*)((void*)Marshal.StringToHGlobalAnsi(s));
        sbyte* source;
        // start keeps the first address of the HGlobal copy, so buffer - start + source writes
        // each byte at the same index in buffer. For "ab" the loop runs three times, writing 'a',
        // 'b' and then the zero.
        sbyte* start = source = ansi;
        sbyte current;
        do
        {
            current = *source;
            (*(sbyte*)((byte*)buffer - (byte*)start + (byte*)source)) = current;
            source++;
        }
        while (current != 0);

        // The temporary HGlobal copy is freed here, so only buffer stays valid after the call.
        Marshal.FreeHGlobal((IntPtr)start);
        return buffer;
    }

    /// <summary>
    /// Returns true for any DllMain reason except the uint.MaxValue marker.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsDllMainReasonKnown()
    {
        int known;
        // uint.MaxValue is the marker for "no reason recorded".
        if (__native_dllmain_reason == uint.MaxValue)
        {
            known = 0;
        }
        else
        {
            known = 1;
        }
        return 0 != (byte)known;
    }

    /// <summary>
    /// Compares with 1, the Windows value for a process attach; IsProcessDetach below compares with
    /// 0, the value for a detach.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsProcessAttach()
    {
        return 0 != (byte)((__native_dllmain_reason == 1u) ? 1 : 0);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsProcessDetach()
    {
        return 0 != (byte)((__native_dllmain_reason == 0u) ? 1 : 0);
    }

    /// <summary>
    /// Uses the same uint.MaxValue marker as IsDllMainReasonKnown, but reads
    /// __native_vcclrit_reason.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsVcclritReasonKnown()
    {
        int known;
        if (__native_vcclrit_reason == uint.MaxValue)
        {
            known = 0;
        }
        else
        {
            known = 1;
        }
        return 0 != (byte)known;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsSafeForManagedCode()
    {
        int dllMainKnown;
        if (__native_dllmain_reason == uint.MaxValue)
        {
            dllMainKnown = 0;
        }
        else
        {
            dllMainKnown = 1;
        }
        // An unknown DllMain reason (uint.MaxValue) counts as allowed.
        if (0 == (byte)dllMainKnown)
        {
            return true;
        }

        // A known vcclrit reason also returns true, whatever the DllMain reason; DllMain reason 1
        // together with vcclrit reason 0 gives true.
        int vcclritKnown;
        if (__native_vcclrit_reason == uint.MaxValue)
        {
            vcclritKnown = 0;
        }
        else
        {
            vcclritKnown = 1;
        }
        if (0 != (byte)vcclritKnown)
        {
            return true;
        }

        int result;
        // Once both reasons are known, managed code is refused only during process attach or
        // process detach. Every other case returns true.
        if (0 == (byte)((__native_dllmain_reason == 1u) ? 1 : 0))
        {
            // With DllMain reason 2 neither test matches and result is 1; reason 0 gives 0 here
            // and reason 1 gives 0 through the else branch.
            result = ((0 == (byte)((__native_dllmain_reason == 0u) ? 1 : 0)) ? 1 : 0);
        }
        else
        {
            result = 0;
        }
        return 0 != (byte)result;
    }

    /// <summary>
    /// Always throws, so the method never returns to its caller.
    /// </summary>
    internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
    {
        throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    internal static void ThrowModuleLoadException(string errorMessage)
    {
        throw new ModuleLoadException(errorMessage);
    }

    internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
    {
        throw new ModuleLoadException(errorMessage, innerException);
    }

    /// <summary>
    /// Adds handler to the same ModuleUninitializer list that InitializeUninitializer uses for
    /// DomainUnload.
    /// </summary>
    internal static void RegisterModuleUninitializer(EventHandler handler)
    {
        ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    [SecuritySafeCritical]
    internal unsafe static Guid ToGuid(_GUID* guid)
    {
        // Maps the native layout: a 4-byte field, two 2-byte fields, then 8 single bytes. This is
        // a 16-byte layout.
        Guid result = new Guid(*(uint*)guid, *(ushort*)((byte*)guid + 4), *(ushort*)((byte*)guid + 6), *(byte*)((byte*)guid + 8), *(byte*)((byte*)guid + 9), *(byte*)((byte*)guid + 10), *(byte*)((byte*)guid + 11), *(byte*)((byte*)guid + 12), *(byte*)((byte*)guid + 13), *(byte*)((byte*)guid + 14), *(byte*)((byte*)guid + 15));
        return result;
    }

    [SecuritySafeCritical]
    internal unsafe static int DoNothing(void* cookie)
    {
        // The method exists only as a callback and always returns 0.
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    [SecuritySafeCritical]
    internal static bool NeedsInitialization()
    {
        int result;
        // Initialization is needed when one condition (HasPerProcess) holds and
        // defaultDomainInitializedPerProcess is not yet set. It is also needed when HasNative
        // holds, defaultDomainInitializedNative is not set, and native startup has not begun.
        if ((HasPerProcess() && !defaultDomainInitializedPerProcess) || (HasNative() && !defaultDomainInitializedNative && __native_startup_state == __enative_startup_state.__uninitialized))
        {
            result = 1;
        }
        else
        {
            result = 0;
        }
        return (byte)result != 0;
    }

    /// <summary>
    /// Returns defaultDomainEntered as stored.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsUninitialization()
    {
        return defaultDomainEntered;
    }

    /// <summary>
    /// Each Reset method below puts one flag back to its starting value: 0, false or
    /// Progress.State.NotStarted.
    /// </summary>
    internal static void ResetCurrentDomainInitialized()
    {
        currentDomainInitialized = 0;
    }

    internal static void ResetCurrentDomainUninitialized()
    {
        currentDomainUninitialized = 0;
    }

    internal static void ResetIsDefaultDomain()
    {
        isDefaultDomain = false;
    }

    internal static void ResetInitializedPerProcess()
    {
        initializedPerProcess = Progress.State.NotStarted;
    }

    internal static void ResetInitializedNative()
    {
        initializedNative = Progress.State.NotStarted;
    }

    internal static void ResetInitializedVtables()
    {
        initializedVtables = Progress.State.NotStarted;
    }

    internal static void ResetInitializedPerAppDomain()
    {
        initializedPerAppDomain = Progress.State.NotStarted;
    }

    /// <summary>
    /// The message is set before InitializeNative runs, so an exception from it that reaches the
    /// catch in Initialize is reported with this text.
    /// </summary>
    [SecurityCritical]
    internal unsafe static void InitializeDefaultAppDomain(LanguageSupport* self)
    {
        GcRootAssign((gcroot*)self, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        InitializeNative();
    }

    /// <summary>
    /// DomainUnload is registered with ModuleUninitializer after this stage's message is set.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void InitializeUninitializer(LanguageSupport* self)
    {
        GcRootAssign((gcroot*)self, "The C++ module failed to load during registration for the unload events.\n");
        EventHandler eventHandler = DomainUnload;
        ModuleUninitializer._ModuleUninitializer.AddHandler(eventHandler);
    }

    /// <summary>
    /// Runs the per-domain exit callbacks through _app_exit_callback.
    /// </summary>
    [SecurityCritical]
    internal static void UninitializeAppDomain()
    {
        _app_exit_callback();
    }

    [SecurityCritical]
    internal unsafe static int UninitializeDefaultDomainCallback(void* cookie)
    {
        // The order matters. Exit callbacks run first, then the C runtime is shut down only if
        // defaultDomainInitializedNativeFromCctor shows that it was started here. The startup state
        // is reset so that a later load can initialise it again.
        _exit_callback();
        defaultDomainInitializedPerProcess = false;

        if (defaultDomainInitializedNativeFromCctor)
        {
            _cexit();
            __native_startup_state = __enative_startup_state.__uninitialized;
            defaultDomainInitializedNativeFromCctor = false;
        }
        defaultDomainInitializedNative = false;

        return 0;
    }

    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [PrePrepareMethod]
    internal static void DomainUnload(object source, EventArgs arguments)
    {
        // The Exchange lets only the first unload notification for an initialized domain run
        // cleanup. When the shared count allDomainsCount drops to zero, the process-wide teardown
        // UninitializeDefaultDomain also runs.
        if (currentDomainInitialized != 0 && Interlocked.Exchange(ref currentDomainUninitialized, 1) == 0)
        {
            bool lastDomain = Interlocked.Decrement(ref allDomainsCount) == 0;
            // _app_exit_callback runs for every domain that passes the guard, before the last one
            // runs the process-wide teardown. With two domains the count goes from 2 to 1 on the
            // first unload and from 1 to 0 on the second, which alone calls
            // UninitializeDefaultDomain.
            _app_exit_callback();
            if (lastDomain)
            {
                UninitializeDefaultDomain();
            }
        }
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal unsafe static void Cleanup(LanguageSupport* self, Exception innerException)
    {
        try
        {
            // This mirrors DomainUnload. It undoes the allDomainsCount increment done in Initialize
            // and tears down the process-wide state if this was the last user.
            bool lastDomain = Interlocked.Decrement(ref allDomainsCount) == 0;
            UninitializeAppDomain();
            if (lastDomain)
            {
                UninitializeDefaultDomain();
            }
        }
        catch (Exception ex)
        {
            // A failure during cleanup is wrapped together with the original load error, so
            // neither exception is lost.
            ThrowNestedModuleLoadException(innerException, ex);
        }
    }

    /// <summary>
    /// LanguageSupport begins with a gcroot at offset 0, so its constructor and destructor only
    /// create and free that GC handle.
    /// </summary>
    [SecurityCritical]
    internal unsafe static LanguageSupport* LanguageSupportCtor(LanguageSupport* self)
    {
        GcRootCtor((gcroot*)self);
        return self;
    }

    [SecurityCritical]
    internal unsafe static void LanguageSupportDtor(LanguageSupport* self)
    {
        GcRootDtor((gcroot*)self);
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void Initialize(LanguageSupport* self)
    {
        // The increment happens inside an empty try with a finally, so the count and the flag
        // cannot be split by an asynchronous abort. Cleanup then runs only if allDomainsCount was
        // actually raised.
        bool countIncremented = false;
        // PrepareConstrainedRegions prepares the following try block as a constrained execution
        // region, so its finally code is made ready before the try begins.
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            // The GC root holds the message for the current stage, and the catch block uses it as
            // the text of the ModuleLoadException.
            GcRootAssign((gcroot*)self, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref allDomainsCount);
                countIncremented = true;
            }
            // RunInitializers runs only after the count is raised, so any exception it throws
            // reaches the catch with countIncremented true and leads to Cleanup.
            RunInitializers(self);
        }
        catch (Exception exceptionToWrap)
        {
            if (countIncremented)
            {
                Cleanup(self, exceptionToWrap);
            }
            // GcRootGet reads whichever stage message was assigned last, so each init step should
            // assign its own text before it runs.
            throw new ModuleLoadException(GcRootGet((gcroot*)self), exceptionToWrap);
        }
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal unsafe static gcroot* GcRootCtor(gcroot* self)
    {
        // The handle starts with a null target, and its raw value is stored in the first 4 bytes.
        // This assumes pointers are 4 bytes wide.
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(int*)self = (int)intPtr.ToPointer();
        return self;
    }

    /// <summary>
    /// The raw int in self is turned back into the GCHandle that GcRootCtor allocated; after this,
    /// GcRootGet and GcRootAssign must not be called until the constructor runs again.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void GcRootDtor(gcroot* self)
    {
        IntPtr intPtr = new IntPtr(*(int*)self);
        GCHandle gCHandle = (GCHandle)intPtr;
        // The slot is zeroed after Free, so a stale handle value is not left behind.
        gCHandle.Free();
        *(int*)self = 0;
    }

    /// <summary>
    /// Only the target changes and the handle value in self stays the same, so GcRootGet returns
    /// whatever string was assigned last.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static gcroot* GcRootAssign(gcroot* self, string t)
    {
        IntPtr intPtr = new IntPtr(*(int*)self);
        GCHandle gCHandle = (GCHandle)intPtr;
        gCHandle.Target = t;
        return self;
    }

    /// <summary>
    /// The target is cast to string, so a handle whose target is still null returns null.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static string GcRootGet(gcroot* self)
    {
        IntPtr intPtr = new IntPtr(*(int*)self);
        GCHandle gCHandle = (GCHandle)intPtr;
        return (string)gCHandle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static ValueType GetLockHandle()
    {
        // Returns null when no handle is stored. Otherwise it returns the boxed GCHandle built
        // from the raw pointer.
        if (lockHandle != null)
        {
            IntPtr intPtr = new IntPtr(lockHandle);
            GCHandle gCHandle = GCHandle.FromIntPtr(intPtr);
            return (ValueType)gCHandle;
        }
        return null;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void SetLockObject(object value)
    {
        // lockHandle is cleared before StoreLockObject stores the new object.
        lockHandle = null;
        StoreLockObject(value);
    }

    /// <summary>
    /// Returns true exactly when GetLockObject returns a non-null object.
    /// </summary>
    [DebuggerStepThrough]
    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsLockInitialized()
    {
        int result;
        if (GetLockObject() == null)
        {
            result = 0;
        }
        else
        {
            result = 1;
        }
        return (byte)result != 0;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void AddLockReference()
    {
        // The first reference creates a fresh lock object and resets the count, so the count
        // starts at 1 after the increment.
        if (!IsLockInitialized())
        {
            lockHandle = null;
            StoreLockObject(new object());
            lockReferenceCount = 0;
        }
        lockReferenceCount++;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void RemoveLockReference()
    {
        // When the count reaches zero, FreeLockObject is called. RemoveLockReference and
        // ReleaseLock must each be paired with exactly one AddLockReference.
        lockReferenceCount--;
        if (lockReferenceCount == 0)
        {
            FreeLockObject();
        }
    }

    /// <summary>
    /// Monitor.Enter throws ArgumentNullException when GetLockObject returns null, so this requires
    /// an initialized lock; TryEnterLock checks first instead.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void EnterLock()
    {
        Monitor.Enter(GetLockObject());
    }

    /// <summary>
    /// Monitor.Exit throws SynchronizationLockException when the calling thread does not hold the
    /// lock, so each call must follow a matching EnterLock on the same thread.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ExitLock()
    {
        Monitor.Exit(GetLockObject());
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryEnterLock()
    {
        bool result = false;
        // These Try variants do nothing and return false when no lock exists, so callers must only
        // exit the lock if the enter succeeded.
        if (IsLockInitialized())
        {
            Monitor.Enter(GetLockObject());
            result = true;
        }
        return result;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryExitLock()
    {
        bool result = false;
        if (IsLockInitialized())
        {
            Monitor.Exit(GetLockObject());
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Adds a lock reference, creating the lock object on the first one, and reports whether a lock
    /// object now exists; each call needs a matching ReleaseLock.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool InitializeLock()
    {
        AddLockReference();
        return IsLockInitialized();
    }

    /// <summary>
    /// Performs the same steps as RemoveLockReference: a count going from 1 to 0 calls
    /// FreeLockObject.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ReleaseLock()
    {
        lockReferenceCount--;
        if (lockReferenceCount == 0)
        {
            FreeLockObject();
        }
    }

    /// <summary>
    /// Appends func to an encoded exit list under the module lock and returns 0 on success, or -1
    /// when func is null, the lock is not initialized, or growth runs out of memory. The begin and
    /// end pointers are stored encoded and are decoded before use and re-encoded after every
    /// change.
    /// </summary>
    [SecurityCritical]
    internal unsafe static int _atexit_helper(delegate*<void> func, uint* __pexit_list_size, delegate*<void>** __ponexitend_e, delegate*<void>** __ponexitbegin_e)
    {
        delegate*<void> registered = null;
        // A null func returns -1 before the lock is touched, so the list is left unchanged.
        if (func == null)
        {
            return -1;
        }

        // When no lock exists TryEnterLock returns false, nothing is read or written, and the
        // method falls through to -1.
        if (TryEnterLock())
        {
            try
            {
                // If the two-slot retry also throws OutOfMemoryException, this outer catch
                // swallows it before func is written, so both encoded pointers keep their previous
                // values.
                try
                {
                    delegate*<void>* begin = (delegate*<void>*)DecodePointer(*__ponexitbegin_e);
                    delegate*<void>* end = (delegate*<void>*)DecodePointer(*__ponexitend_e);
                    int usedBytes = (int)((byte*)end - (byte*)begin);
                    // The list is full when the used slot count (used bytes divided by 4) reaches
                    // capacity minus one, so one slot stays free before growing. With a capacity
                    // of 32 and 124 bytes used, 32 - 1 = 31 is not less than 31, so the append
                    // proceeds without growth.
                    if (*__pexit_list_size - 1u < (uint)(usedBytes >> 2))
                    {
                        try
                        {
                            // Growth roughly doubles the buffer but adds at most 2048 bytes at a
                            // time. 32 slots (128 bytes) grow to 256 bytes, while 1024 slots (4096
                            // bytes) grow by only 2048 bytes, to 6144.
                            uint byteSize = *__pexit_list_size * 4u;
                            uint growth = byteSize < 2048u ? byteSize : 2048u;
                            // The block is resized with ReAllocHGlobal, so it must have come from
                            // AllocHGlobal, as in _initatexit_m and _initatexit_app_domain.
                            IntPtr grown = Marshal.ReAllocHGlobal(new IntPtr(begin), new IntPtr((int)(byteSize + growth)));
                            // end is rebuilt from usedBytes because ReAllocHGlobal may move the
                            // block, which leaves the old end pointer dangling.
                            end = (delegate*<void>*)((byte*)grown.ToPointer() + usedBytes);
                            begin = (delegate*<void>*)grown.ToPointer();
                            // The slot count grows by the same amount as the bytes: count +
                            // min(count, 512). 512 slots are exactly 2048 bytes at 4 bytes each.
                            uint count = *__pexit_list_size;
                            *__pexit_list_size = count + (512u < count ? 512u : count);
                        }
                        catch (OutOfMemoryException)
                        {
                            // If the large growth fails, a second attempt asks for only two extra
                            // slots (8 bytes), and the capacity is raised by the same two.
                            IntPtr grown = Marshal.ReAllocHGlobal(new IntPtr(begin), new IntPtr((int)(*__pexit_list_size * 4u + 8u)));
                            // end - begin still gives the old distance here, because neither
                            // pointer was updated when the first ReAllocHGlobal failed, so this
                            // offset equals usedBytes.
                            end = (delegate*<void>*)((byte*)grown.ToPointer() + ((byte*)end - (byte*)begin));
                            begin = (delegate*<void>*)grown.ToPointer();
                            *__pexit_list_size = *__pexit_list_size + 2u;
                        }
                    }
                    *end = func;
                    // end moves forward one 4-byte slot, so usedBytes grows by 4 on each
                    // successful call; after the first registration on a fresh 32-slot list, end -
                    // begin is 4.
                    end++;
                    registered = func;
                    *__ponexitbegin_e = (delegate*<void>*)EncodePointer(begin);
                    *__ponexitend_e = (delegate*<void>*)EncodePointer(end);
                }
                catch (OutOfMemoryException)
                {
                }
            }
            finally
            {
                // The lock is released even if registration fails, so later registrations and
                // shutdown can still take it.
                TryExitLock();
            }
            // Success is reported only if func was actually stored. An OutOfMemoryException
            // swallowed above leaves registered null, so the method returns -1.
            if (registered != null)
            {
                return 0;
            }
        }
        return -1;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static int _initatexit_m()
    {
        // _initatexit_m and _initatexit_app_domain both start their list with 128 bytes, which is
        // 32 four-byte slots. The begin and end pointers are set equal and encoded, so the list
        // starts empty.
        int result = 0;
        // The list is created only after InitializeLock has taken a lock reference, because
        // _atexit_helper appends under that lock.
        if (InitializeLock())
        {
            // The 128-byte block comes from AllocHGlobal because _atexit_helper later resizes it
            // with ReAllocHGlobal.
            IntPtr intPtr = Marshal.AllocHGlobal(128);
            __onexitbegin_m = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
            __onexitend_m = __onexitbegin_m;
            __exit_list_size = 32u;
            result = 1;
        }
        return result;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static int _initatexit_app_domain()
    {
        // If lock setup fails, no list is created, yet this method still returns 1, unlike
        // _initatexit_m.
        if (InitializeLock())
        {
            // Same setup as _initatexit_m, but the block and its 32-slot size go into the
            // per-domain list fields.
            IntPtr intPtr = Marshal.AllocHGlobal(128);
            __onexitbegin_app_domain = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32u;
        }
        return 1;
    }

    /// <summary>
    /// Returns the handle of the module that defines ThisModule, which ResolveFunctionPointer uses
    /// to resolve method tokens.
    /// </summary>
    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        return typeof(ThisModule).Module.ModuleHandle;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
    {
        ModuleHandle moduleHandle = GetThisModuleHandle();
        // The pointer value is used as a metadata method token and resolved inside this module.
        RuntimeMethodHandle runtimeMethodHandle = moduleHandle.ResolveMethodHandle((int)methodToken);
        // GetFunctionPointer returns the native entry address of the resolved method, which
        // becomes the returned function pointer.
        IntPtr functionPointer = runtimeMethodHandle.GetFunctionPointer();
        return (delegate*<void*>)functionPointer.ToPointer();
    }
}
