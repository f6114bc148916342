/*
 * Wraps a native conversion library reached through Module1, turning managed strings, trim points
 * and flags into the pointers and unsigned values its functions take. ASFMuxer keeps a handle made
 * in its constructor and passes it to every setter, to Convert and, at Dispose, to dllAsfRelease.
 * NativeAVCHD does the same with a converter pointer made in init and freed in cleanup.
 * Decoder.getFormatContext allocates a native clip-details block; getFormatDetails and
 * getCodecDetails read it at fixed byte offsets, convertFormatContext24p patches it in place, and
 * freeFormatContext frees it. Logger forwards text, the log and a progress percentage to the
 * library.
 */
using System;

using System.Runtime.InteropServices;

namespace conversionDLL
{
    /// <summary>
    /// Its calls act on the handle made in the constructor, so they belong between construction and
    /// Dispose; the class declares no finalizer, so the handle is released only through Dispose.
    /// </summary>
    public unsafe class ASFMuxer : IDisposable
    {
        /// <summary>
        /// Kept as an int handle returned by dllAsfCreate and passed unchanged as the first
        /// argument of every muxer call.
        /// </summary>
        protected int muxer;
        public ASFMuxer()
        {
            muxer = Module1.dllAsfCreate();
        }

        public void InitFullConversion()
            => Module1.dllAsfInitFullConversion(muxer);
        
        public void EndFullConvert()
            => Module1.dllAsfEndFullConversion(muxer);
        
        public void SetDeinterlaceType(int n)
            => Module1.dllAsfSetDeinterlaceType(muxer, n);
        
        public void SetTopFrameFirst([MarshalAs(UnmanagedType.U1)]bool b)
            => Module1.dllAsfSetTopFrameFirst(muxer, b);
        
        public void SetDisplaySize(int width, int height)
            => Module1.dllAsfSetDisplaySize(muxer, width, height);
        
        public void SetQuality(int complexity, int qp, int maxKeyFrameDist, int numBFrames)
            => Module1.dllAsfSetQuality(muxer, complexity, qp, maxKeyFrameDist, numBFrames);
        
        public void SetVideoType(int videoType)
            => Module1.dllAsfSetVideoType(muxer, videoType);
        
        public void SetPulldown([MarshalAs(UnmanagedType.U1)]bool bPulldown)
            => Module1.dllAsfSetPulldown(muxer, bPulldown);
        
        public void SetDOFAdjustment([MarshalAs(UnmanagedType.U1)]bool bAdjustment)
            => Module1.dllAsfSetDOFAdjustment(muxer, bAdjustment);
        
        public void SetAppending([MarshalAs(UnmanagedType.U1)]bool bAppending)
            => Module1.dllAsfSetAppending(muxer, bAppending);

        public void SetTitle(string title)
        {
            // The buffer is sized at three bytes a character plus a terminator, so "Clip" gets 13
            // bytes; it lives on the stack and is gone once the method returns.
            var t = stackalloc sbyte[title.Length * 3 + 1];
            Module1.dllAsfSetTitle(muxer, Module1.String2CharPtr(title, t));
        }

        public void SetTrimDetails(TrimPoints trim)
        {
            VDTrimDetails details;
            // The int to ulong cast has no range check, so trim values are expected to be zero or
            // more; -1 would arrive as 18446744073709551615.
            details.startMs = (ulong)trim.startMs;
            details.endMs = (ulong)trim.endMs;
            // details is a stack local, so the pointer passed here is valid only for the length of
            // this call.
            Module1.dllAsfSetTrimDetails(muxer, &details);
        }

        public void SetShowTimeCode([MarshalAs(UnmanagedType.U1)]bool bShow, int maker, int model, long datetime, string setupFile)
        {
            var f = stackalloc sbyte[setupFile.Length * 3 + 1];
            // The cast keeps the bits of datetime, so the value Decoder.getFormatDetails read as a
            // long goes back as the same 64 bits.
            Module1.dllAsfSetShowTimeCode(muxer, bShow, maker, model, (ulong)datetime, Module1.String2CharPtr(setupFile, f));
        }

        /// <summary>
        /// Static and independent of any muxer handle; the library's return value is handed back as
        /// is.
        /// </summary>
        public static int SetProcessPath(string path, int port, [MarshalAs(UnmanagedType.U1)]bool bStart)
        {
            var p = stackalloc sbyte[path.Length * 3 + 1];
            return Module1.dllAsfSetProcessPath(Module1.String2CharPtr(path, p), port, bStart);
        }

        /// <summary>
        /// Muxes the raw video (a file or a pipe) and the optional WAV audio into outfile, with
        /// the clip details that info points to. 0 is success.
        /// </summary>
        public int Convert(string yuv, string wav, IntPtr info, string outfile)
        {
            var y = stackalloc sbyte[yuv.Length * 3 + 1];
            // A null wav still gets a one-byte buffer so the stackalloc has a size, but the call
            // below passes a null pointer instead, meaning no audio.
            var w = stackalloc sbyte[(wav ?? "").Length * 3 + 1];
            var o = stackalloc sbyte[outfile.Length * 3 + 1];
            // info is cast straight to VDVideoInfo*, the same type of block that
            // Decoder.getFormatContext returns and convertFormatContext24p edits.
            return Module1.dllAsfConvert(muxer, Module1.String2CharPtr(yuv, y), wav == null ? null : Module1.String2CharPtr(wav, w),
                (VDVideoInfo*)info.ToPointer(), Module1.String2CharPtr(outfile, o));
        }
        
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
        {
            // With false nothing is released, so only the public Dispose frees the native muxer.
            if (disposing)
                Module1.dllAsfRelease(muxer);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Holds one native converter pointer; setTrimPoints, setAppending and convert use vid as it
    /// stands, so they act on the converter made by the last init.
    /// </summary>
    public class NativeAVCHD
    {
        protected unsafe void* vid;

        public unsafe void init(string infile, string outfile)
        {
            var i = stackalloc sbyte[infile.Length * 3 + 1];
            var o = stackalloc sbyte[outfile.Length * 3 + 1];
            // The third argument is always null here.
            vid = Module1.createVideoConverter(Module1.String2CharPtr(infile, i), Module1.String2CharPtr(outfile, o), null);
        }

        public unsafe void cleanup()
        {
            Module1.freeVideoConverter(vid);
            // Clearing vid means a later call passes null rather than the pointer just freed.
            this.vid = null;
        }

        public unsafe void setTrimPoints(TrimPoints trim)
            => Module1.setConverterTrimPoints(vid, (ulong)trim.startMs, (ulong)trim.endMs);
        
        public unsafe void setAppending([MarshalAs(UnmanagedType.U1)]bool bAppending)
            => Module1.setConverterAppending(vid, bAppending);

        public unsafe int convert()
            => Module1.encode_to_avchd(vid);
    }

    /// <summary>
    /// Trim bounds in milliseconds, turned into ulong wherever they reach the library.
    /// </summary>
    public class TrimPoints
    {
        public int startMs, endMs;
    }

    /// <summary>
    /// getFormatDetails fills only the numeric fields, and start_time always as 0; format_name and
    /// the text fields stay null there.
    /// </summary>
    public class FormatDetailsClass
    {
        public int nCodecs;
        public string format_name;
        public string title, author, copyright, comment, album;
        public int start_time;
        public int duration;
        public int bit_rate;
        public long file_size;
        public int makerCode;
        public int modelCode;
        public long datetime;
    }

    /// <summary>
    /// getCodecDetails leaves name, codec_id, codec_type, channels, sample_rate, delay and
    /// start_time at their defaults.
    /// </summary>
    public class CodecDetailsClass
    {
        public string name;
        public int codec_id;
        public string codec_id_name;
        public int codec_type;
        public string codec_type_name;
        public int width, height;
        public int channels;
        public int sample_rate;
        public int bit_rate;
        public int aspect_ratio_width, aspect_ratio_height;
        public int delay;
        /// <summary>
        /// Frames per second times 1000, truncated toward zero, so 25.0 gives 25000.
        /// </summary>
        public int fps1000;
        public int start_time;
        public int duration;
        public int nFrames;
    }

    public unsafe class Decoder
    {
        public static void conversionInit() => Module1._conversionInit();
        
        public static void conversionCleanup() => Module1._conversionCleanup();

        public static void setDemoCutoff(int nCutoffMS)
            => Module1.setDemoCutoffSize((uint)nCutoffMS);

        public static void setMaxFramesToProcess(int nFrames)
            => Module1._setMaxFramesToProcess(nFrames);
        
        public static void setFileSize(long nSize)
            => Module1._setFileSize(nSize);

        /// <summary>
        /// Reads a clip into a newly allocated details block, freed with freeFormatContext. Zero
        /// when the clip can't be read; the library's log says why.
        /// </summary>
        public static IntPtr getFormatContext(string filename, int nSeqSize)
        {
            var name = stackalloc sbyte[filename.Length * 3 + 1];
            VideoReader reader;
            VDMovieDesc desc;
            // The reader is built on the stack over the file; nSeqSize is passed through
            // unchanged.
            Module1.VideoReaderCtor(&reader, Module1.String2CharPtr(filename, name), nSeqSize, null);
            // A count of zero returns before any block is allocated, so there is nothing for the
            // caller to free.
            if (Module1.VideoReaderGetCount(&reader) == 0)
                return IntPtr.Zero;
            Module1.MovieDescCtor(&desc);
            Module1.VideoReaderGetMovieDesc(&reader, &desc);
            // This block outlives the method; the caller owns it until freeFormatContext.
            var info = (VDVideoInfo*)Module1.@new((uint)sizeof(VDVideoInfo));
            Module1.MovieDescToVideoInfo(&desc, info);
            return new IntPtr(info);
        }

        public static int splitMTS(string infile, int nSeqSize, string video_outfile, string audio_outfile)
        {
            var i = stackalloc sbyte[infile.Length * 3 + 1];
            var v = stackalloc sbyte[video_outfile.Length * 3 + 1];
            var a = stackalloc sbyte[audio_outfile.Length * 3 + 1];
            return Module1.split_mts(Module1.String2CharPtr(infile, i), nSeqSize, Module1.String2CharPtr(video_outfile, v), Module1.String2CharPtr(audio_outfile, a));
        }

        public static int splitMTSWithTrim(string infile, int nSeqSize, string video_outfile, string audio_outfile, TrimPoints trim)
        {
            var i = stackalloc sbyte[infile.Length * 3 + 1];
            var v = stackalloc sbyte[video_outfile.Length * 3 + 1];
            var a = stackalloc sbyte[audio_outfile.Length * 3 + 1];
            VDTrimDetails details;
            details.startMs = (ulong)trim.startMs;
            details.endMs = (ulong)trim.endMs;
            // The trim details are on the stack and passed as an nint address, valid only during
            // this call.
            return Module1.split_mts_with_trim(Module1.String2CharPtr(infile, i), nSeqSize, Module1.String2CharPtr(video_outfile, v), Module1.String2CharPtr(audio_outfile, a), (nint)(&details));
        }

        /// <summary>Writes a width x height picture of the clip to outfile. 0 is success.</summary>
        public static int createThumbnailFile(string infile, string outfile, int width, int height)
        {
            var i = stackalloc sbyte[infile.Length * 3 + 1];
            var o = stackalloc sbyte[outfile.Length * 3 + 1];
            return Module1.createThumbnail(Module1.String2CharPtr(infile, i), Module1.String2CharPtr(outfile, o), width, height);
        }

        /// <summary>
        /// The context must be a block from getFormatContext; nCodecs sits at byte 0, file_size at
        /// 16, maker and model codes at 24 and 28, and datetime at 32, while bit rate and duration
        /// come through accessor functions.
        /// </summary>
        public static FormatDetailsClass getFormatDetails(IntPtr ptr)
        {
            var details = new FormatDetailsClass();
            var context = (VDVideoInfo*)ptr.ToPointer();
            details.bit_rate = Module1.GetVideoInfoBitRate(context); 
            details.duration = Module1.GetVideoInfoDuration(context);
            details.file_size = *(long*)((byte*)context + 16);
            details.nCodecs = *(int*)context;
            details.start_time = 0;
            details.makerCode = *(int*)((byte*)context + 24);
            details.modelCode = *(int*)((byte*)context + 28);
            details.datetime = *(long*)((byte*)context + 32);
            return details;
        }

        public static CodecDetailsClass getCodecDetails(IntPtr ptr, int i)
        {
            var details = new CodecDetailsClass();
            // Codec records start 40 bytes into the block, 576 bytes each, so i = 2 reads from
            // byte 1192; i is not checked against nCodecs, so callers keep it below that count.
            var codec = (VDCodecInfo*)((byte*)ptr.ToPointer() + (i * 576) + 40);
            // Both names are read as null-terminated byte strings, the id name at the start of the
            // record and the type name 255 bytes in.
            details.codec_id_name = new String((sbyte*)codec);
            details.codec_type_name = new String((sbyte*)((byte*)codec + 255));
            details.bit_rate = *(int*)((byte*)codec + 528);
            details.duration = *(int*)((byte*)codec + 532);
            details.nFrames = *(int*)((byte*)codec + 536);
            details.height = *(int*)((byte*)codec + 524);
            details.width = *(int*)((byte*)codec + 520);
            details.aspect_ratio_width = *(int*)((byte*)codec + 556);
            details.aspect_ratio_height = *(int*)((byte*)codec + 560);
            // The frame rate is stored as a double; the multiply and cast keep three decimals,
            // dropping the rest.
            details.fps1000 = (int)(*(double*)((byte*)codec + 544) * 1000.0);
            return details;
        }

        public static IntPtr convertFormatContext24p(IntPtr info)
        {
            // 584 is 40 + 544, the frame-rate double of codec record 0, and 592 is 40 + 552 in the
            // same record; the returned pointer is the same block, so it is freed only once.
            var ptr = (VDVideoInfo*)info.ToPointer();
            *(double*)((byte*)ptr + 584) = 23.98;
            *(sbyte*)((byte*)ptr + 592) = 0;
            return new IntPtr(ptr);
        }

        /// <summary>
        /// Releases a block from getFormatContext; the IntPtr is not cleared, so it must not be
        /// used after this.
        /// </summary>
        public static void freeFormatContext(IntPtr p) 
            => Module1._freeFormatContext(p.ToPointer());

        /// <summary>
        /// Each string getter copies the library's returned char* into a new managed string.
        /// </summary>
        public static string getMakerName(int makerCode)
            => new String(Module1.getMakerName((uint)makerCode));
        
        public static string getModelName(int makerCode, int modelCode)
            => new String(Module1.getModelName((uint)makerCode, (uint)modelCode));
        
        public static int getModelPulldown(int makerCode, int modelCode)
            => Module1.getModelPulldown((uint)makerCode, (uint)modelCode);

        public static string getDateTimeLongString(long datetime)
            => new String(Module1.getDateTimeLongString((ulong)datetime));
        
        public static string getDateTimeShortString(long datetime)
            => new String(Module1.getDateTimeShortString((ulong)datetime));

        public static void setPulldownPattern(int pattern)
            => Module1.setGlobalPulldownPattern(pattern);
    }
        
    public unsafe class Logger
    {
        public static void log(string txt) 
        {
            // The buffer holds three bytes a character (the most an ANSI or UTF-8 form takes) plus
            // one for the terminator; the loop copies up to and including the null byte.
            var ptr = (sbyte*)Module1.AllocateBuffer((uint)(txt.Length * 3 + 1));
            // The ANSI copy is a temporary HGlobal block, freed once its bytes are in the library
            // buffer.
            var p = (sbyte*)Marshal.StringToHGlobalAnsi(txt).ToPointer();
            for (var s = p; ; s++)
            {
                var o = *s;
                *(ptr + (s - p)) = o;
                if (o == 0) break;
            }
            Marshal.FreeHGlobal(new IntPtr(p));
            
            // The text is logged from the library buffer before delete releases it.
            Module1.internal_log(ptr);
            Module1.delete(ptr);
        }

        /// <summary>
        /// Copies the library's current log text into a new managed string.
        /// </summary>
        public static string getLog() => new String(Module1.get_log_raw());

        public static void clearLog() => Module1.clear_log();

        public static void endFileLogging() => Module1.end_file_logging();

        public static void doAbort() => Module1.doabort();

        /// <summary>
        /// The percentage functions read, set and reset a single value held by the library;
        /// setPercentage passes p through unchecked.
        /// </summary>
        public static double getPercentage() => Module1._getPercentage();

        public static void setPercentage(double p) => Module1._setPercentage(p);

        public static void resetPercentage() => Module1._resetPercentage();
    }
}
