/*
 * Wraps the native conversionDLL decoder and an external ffmpeg executable. Static methods pass
 * format-context pointers to the decoder, and GetFileDetails copies the file's format data and
 * per-stream data into the FormatDetails and CodecDetails structs. Progress, abort and error text
 * go through the shared Logger, and doabort also kills the ffmpeg process that Execute is running,
 * found through the static currentProcess field. An ffmpeg instance builds a command line: Open
 * clears it, SetOption appends flags and quoted values, Execute runs lib/ffmpeg.exe with it plus
 * the output file, and Close clears it again.
 */
namespace Voltaic.Convert
{
    using conversionDLL;
    using Decoder = conversionDLL.Decoder;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using Voltaic.Util;

    /// <summary>
    /// Holds the container-level details of one media file and one CodecDetails per stream; the
    /// private pointer fields hold native ANSI strings that consolidate turns into the public
    /// string fields.
    /// </summary>
    public struct FormatDetails
    {
        public int nCodecs;
        private IntPtr pformat_name;
        private IntPtr ptitle;
        private IntPtr pauthor;
        private IntPtr pcopyright;
        private IntPtr pcomment;
        private IntPtr palbum;
        public int start_time;
        public int duration;
        public int bit_rate;
        public long file_size;
        public string name;
        public CodecDetails[] codecs;
        public string format_name;
        public string title;
        public string author;
        public string copyright;
        public string comment;
        public string album;
        public int videoIndex;
        public string thumbnailName;
        /// <summary>
        /// Copied from the nSeqSize argument of GetFileDetails; getFormatDetails leaves it
        /// untouched.
        /// </summary>
        public int nSeqSize;
        public int makerCode;
        public int modelCode;
        public long datetime;
        /// <summary>
        /// Converts each pointer with Marshal.PtrToStringAnsi, where a zero pointer yields null,
        /// and then zeroes it, so a second call overwrites the strings with null instead of reading
        /// the pointers again.
        /// </summary>
        public void consolidate()
        {
            this.format_name = Marshal.PtrToStringAnsi(this.pformat_name);
            this.title = Marshal.PtrToStringAnsi(this.ptitle);
            this.author = Marshal.PtrToStringAnsi(this.pauthor);
            this.comment = Marshal.PtrToStringAnsi(this.pcomment);
            this.album = Marshal.PtrToStringAnsi(this.palbum);
            this.pformat_name = IntPtr.Zero;
            this.ptitle = IntPtr.Zero;
            this.pauthor = IntPtr.Zero;
            this.pcomment = IntPtr.Zero;
            this.palbum = IntPtr.Zero;
            // codecs must hold at least nCodecs entries, since a null or shorter array throws
            // here; each entry converts its own pointers.
            for (int i = 0; i < this.nCodecs; i++)
            {
                this.codecs[i].consolidate();
            }
        }
    }

    /// <summary>
    /// Details of one stream of a file, filled by stream index from the native decoder, with the
    /// same pointer-to-string consolidation as FormatDetails.
    /// </summary>
    public struct CodecDetails
    {
        private IntPtr pname;
        public int codec_id;
        private IntPtr pcodec_id_name;
        public int codec_type;
        private IntPtr pcodec_type_name;
        public int width;
        public int height;
        public int channels;
        public int sample_rate;
        public int bit_rate;
        /// <summary>
        /// Filled from the native aspect_ratio_width and aspect_ratio_height, so num is the width
        /// part and den the height part.
        /// </summary>
        public int aspect_ratio_num;
        public int aspect_ratio_den;
        public int delay;
        public int fps1000;
        public int start_time;
        public int duration;
        public int nFrames;
        public string name;
        public string codec_id_name;
        public string codec_type_name;
        public void consolidate()
        {
            this.name = Marshal.PtrToStringAnsi(this.pname);
            this.codec_id_name = Marshal.PtrToStringAnsi(this.pcodec_id_name);
            this.codec_type_name = Marshal.PtrToStringAnsi(this.pcodec_type_name);
            this.pname = IntPtr.Zero;
            this.pcodec_id_name = IntPtr.Zero;
            this.pcodec_type_name = IntPtr.Zero;
        }
    }

    internal class ffmpeg
    {
        /// <summary>
        /// Shared by all instances. Execute stores the running process here and clears it after
        /// exit, so doabort can kill it from another thread; only one process is tracked at a time.
        /// </summary>
        private static Process currentProcess;
        /// <summary>
        /// Set once checkSequence has started file logging, so logging starts only on the first
        /// call in the process.
        /// </summary>
        private static bool bStartedLogging;
        /// <summary>
        /// Accumulated command-line text. Each option is added with a leading space, so the text
        /// begins with a space once SetOption has run.
        /// </summary>
        private string ffmpeg_args;

        /// <summary>
        /// Copies the scalar and string fields from the native details into the caller's struct.
        /// Fields it does not assign, such as name, nSeqSize and codecs, keep their values, while
        /// file_size is overwritten with the native value.
        /// </summary>
        private static void getFormatDetails(IntPtr ptr, ref FormatDetails details)
        {
            FormatDetailsClass nativeDetails = Decoder.getFormatDetails(ptr);
            details.album = nativeDetails.album;
            details.author = nativeDetails.author;
            details.bit_rate = nativeDetails.bit_rate;
            details.comment = nativeDetails.comment;
            details.copyright = nativeDetails.copyright;
            details.duration = nativeDetails.duration;
            details.file_size = nativeDetails.file_size;
            details.format_name = nativeDetails.format_name;
            details.nCodecs = nativeDetails.nCodecs;
            details.start_time = nativeDetails.start_time;
            details.title = nativeDetails.title;
            details.datetime = nativeDetails.datetime;
            details.makerCode = nativeDetails.makerCode;
            details.modelCode = nativeDetails.modelCode;
        }

        /// <summary>
        /// Reads stream i of the context; writing through ref lets GetFileDetails fill an array
        /// element in place rather than a copy.
        /// </summary>
        private static void getCodecDetails(IntPtr ptr, int i, ref CodecDetails details)
        {
            CodecDetailsClass nativeDetails = Decoder.getCodecDetails(ptr, i);
            details.aspect_ratio_den = nativeDetails.aspect_ratio_height;
            details.aspect_ratio_num = nativeDetails.aspect_ratio_width;
            details.bit_rate = nativeDetails.bit_rate;
            details.channels = nativeDetails.channels;
            details.codec_id = nativeDetails.codec_id;
            details.codec_id_name = nativeDetails.codec_id_name;
            details.codec_type = nativeDetails.codec_type;
            details.codec_type_name = nativeDetails.codec_type_name;
            details.delay = nativeDetails.delay;
            details.duration = nativeDetails.duration;
            details.fps1000 = nativeDetails.fps1000;
            details.height = nativeDetails.height;
            details.name = nativeDetails.name;
            details.nFrames = nativeDetails.nFrames;
            details.sample_rate = nativeDetails.sample_rate;
            details.start_time = nativeDetails.start_time;
            details.width = nativeDetails.width;
        }

        public static IntPtr convertFormatContext24p(IntPtr info)
        {
            return Decoder.convertFormatContext24p(info);
        }

        /// <summary>
        /// GetFileDetails treats a zero result as failure to open the file and releases a non-zero
        /// one with freeFormatContext after reading it.
        /// </summary>
        public static IntPtr getFormatContext(string filename, int nSeqSize)
        {
            return Decoder.getFormatContext(filename, nSeqSize);
        }

        public static void freeFormatContext(IntPtr p)
        {
            Decoder.freeFormatContext(p);
        }

        private static int createThumbnailFile(string infile, string outfile, int width, int height)
        {
            return Decoder.createThumbnailFile(infile, outfile, width, height);
        }

        public static void setMaxFramesToProcess(int nFrames)
        {
            Decoder.setMaxFramesToProcess(nFrames);
        }

        public static void setFileSize(long nSize)
        {
            Decoder.setFileSize(nSize);
        }

        public static void conversionInit()
        {
            Decoder.conversionInit();
        }

        public static void conversionCleanup()
        {
            Decoder.conversionCleanup();
        }

        private static int detectSequence(string filename, StringBuilder first_filename)
        {
            throw new Exception("Not Implemented yet");
        }

        private static void getSequenceFile(string filename, int delta, StringBuilder result)
        {
            throw new Exception("Not Implemented yet");
        }

        /// <summary>
        /// Values above int.MaxValue do not fit the cast; in the default unchecked context they
        /// become negative.
        /// </summary>
        public static void setDemoCutoffSize(uint nSizeMS)
        {
            Decoder.setDemoCutoff((int)nSizeMS);
        }

        /// <summary>
        /// Signals the Logger to abort, then kills the tracked process if there is one. Any
        /// exception from Kill, for example when the process exited after the null check, is
        /// swallowed so a failed kill does not propagate.
        /// </summary>
        public static void doabort()
        {
            Logger.doAbort();
            if (currentProcess != null)
            {
                try
                {
                    currentProcess.Kill();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Progress is kept in the shared Logger; these three methods only forward to it.
        /// </summary>
        public static double getPercentage()
        {
            return Logger.getPercentage();
        }

        public static void setPercentage(double percentage)
        {
            Logger.setPercentage(percentage);
        }

        public static void resetPercentage()
        {
            Logger.resetPercentage();
        }

        public bool CreateThumbnailFile(string infile, string outfile, int width, int height)
        {
            // The native call signals success with 0; any other value maps to false.
            return createThumbnailFile(infile, outfile, width, height) == 0;
        }

        /// <summary>Determines the audio format from the codec of the second stream</summary>
        public static int getAudioFormat(IntPtr info)
        {
            // Always reads stream index 1 of the context, whatever the file's stream layout.
            CodecDetails details = new CodecDetails();
            getCodecDetails(info, 1, ref details);
            // The comparisons are exact and case-sensitive: "sowt" and "WAV" both give
            // AUDIO_FORMAT_WAV, while "wav" or a null name falls through to AUDIO_FORMAT_UNKNOWN.
            if (details.codec_id_name == "AC3")
                return VoltaicConstants.AUDIO_FORMAT_AC3;
            else if (details.codec_id_name == "WAV" || details.codec_id_name == "sowt")
                return VoltaicConstants.AUDIO_FORMAT_WAV;
            else if (details.codec_id_name == "LPCM")
                return VoltaicConstants.AUDIO_FORMAT_LPCM;
            else if (details.codec_id_name == "ms" || details.codec_id_name == "ADPCM")
                return VoltaicConstants.AUDIO_FORMAT_ADPCM;
            else
                return VoltaicConstants.AUDIO_FORMAT_UNKNOWN;
        }

        public FormatDetails GetFileDetails(string filename, int nSeqSize)
        {
            try
            {
                // Clearing first means that, if opening fails, the log text read back holds only
                // this attempt's messages.
                Logger.clearLog();
                FormatDetails details = new FormatDetails();
                details.nSeqSize = nSeqSize;
                IntPtr p = getFormatContext(filename, nSeqSize);
                // A zero context means the decoder could not open the file. The message keeps only
                // the log text after the first "Initialising MultiStream" marker, or the whole log
                // when the marker is absent.
                if (p == IntPtr.Zero)
                {
                    LogManager manager = new LogManager();
                    string logText = manager.getLogText();
                    string marker = "Initialising MultiStream";
                    int index = logText.IndexOf(marker);
                    if (index >= 0)
                    {
                        logText = logText.Substring(index + marker.Length);
                    }
                    throw new Exception("Error Details:\n" + logText);
                }
                details.name = filename;
                FileInfo info = new FileInfo(filename);
                // Set from the file system here, but getFormatDetails then replaces it with the
                // native file_size.
                details.file_size = info.Length;
                getFormatDetails(p, ref details);
                // nCodecs must be read by getFormatDetails before the array is sized; with zero
                // codecs the array is empty and the loop is skipped.
                details.codecs = new CodecDetails[details.nCodecs];
                for (int i = 0; i < details.nCodecs; i++)
                {
                    getCodecDetails(p, i, ref details.codecs[i]);
                }
                // Freed only after every stream has been read, because getCodecDetails reads from
                // the context.
                freeFormatContext(p);
                return details;
            }
            catch (Exception exception)
            {
                // Rethrowing with "throw exception" resets the stack trace to this method.
                Logger.getLog();
                throw exception;
            }
        }

        /// <summary>
        /// doInit and doCleanup are thin aliases for conversionInit and conversionCleanup.
        /// </summary>
        public static void doInit()
        {
            conversionInit();
        }

        public static void doCleanup()
        {
            conversionCleanup();
        }

        public void Open()
        {
            this.ffmpeg_args = "";
        }

        public void Close()
        {
            this.ffmpeg_args = "";
        }

        /// <summary>
        /// Appends " -name" and, when value has non-whitespace content, the quoted value:
        /// SetOption("i", "in.mts") adds -i "in.mts", and a blank value adds the flag alone. The
        /// value is quoted untrimmed. Both arguments must be non-null, since StartsWith and Trim
        /// are called on them.
        /// </summary>
        public void SetOption(string name, string value)
        {
            if (name.StartsWith("pipe"))
            {
                // Names beginning with "pipe" get the literal prefix \.\ before the dash is added.
                name = "\\.\\" + name;
            }
            this.ffmpeg_args = this.ffmpeg_args + " -" + name;
            if (value.Trim().Length > 0)
            {
                this.ffmpeg_args = this.ffmpeg_args + " " + quoteArgument(value);
            }
        }

        /// <summary>
        /// Quotes a value so that the standard Windows command-line parsing gives back the original
        /// text; there, backslashes act as escapes only before a quote. A run of n backslashes
        /// followed by a quote becomes 2n+1 backslashes plus the quote. A run before any other
        /// character is copied unchanged. A run at the end is doubled so the closing quote stays a
        /// delimiter.
        /// </summary>
        private static string quoteArgument(string value)
        {
            if (value == null)
            {
                // A null value becomes an empty quoted argument, so the argument position is kept.
                return "\"\"";
            }
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // For a\"b, one pending backslash before the quote becomes three, giving
                    // "a\\\"b", which parses back to a\"b.
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }
                sb.Append(c);
                backslashes = 0;
            }
            // For C:\out\ the single trailing backslash becomes two, giving "C:\out\\".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        // Spawning a process instead of calling it directly
        public void Execute(string outfile)
        {
            Thread.Sleep(5000);
            string file = "lib/ffmpeg.exe";
            // The output file is always the last argument, quoted the same way as option values.
            string arguments = this.ffmpeg_args + " " + quoteArgument(outfile);
            // Logs the full command line before launch, so the log shows exactly what ffmpeg
            // received.
            Logger.log("FFMPEG " + arguments);
            System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo(file, arguments);
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            // Standard input is redirected too, though nothing here writes to it.
            info.RedirectStandardInput = true;
            // start process in new not shell window
            Process process = Process.Start(info);
            // Published before output is read, so doabort can kill the process while this thread
            // is still in the read loop.
            currentProcess = process;
            StreamReader ffmpegOutputStreamReader = process.StandardError;
            string line = "";
            // The inner loop reads standard error into the log one line at a time, adding a
            // newline, until the stream reports its end; the outer loop then checks whether the
            // process has exited.
            while (!process.HasExited)
            {
                while (!ffmpegOutputStreamReader.EndOfStream)
                {
                    line = ffmpegOutputStreamReader.ReadLine() + "\n";
                    Logger.log(line);
                }
            }
            // Cleared before the exit code is examined, so a later doabort finds nothing to kill.
            currentProcess = null;
            // A non-zero exit code is a failed or stopped encode, which the caller reports.
            int exitCode = process.ExitCode;
            // ExitCode is read before Close, because it cannot be read after Close releases the
            // process's resources.
            process.Close();
            if (exitCode != 0)
            {
                throw new Exception("ffmpeg stopped with exit code " + exitCode);
            }
        }

        /// <summary>Check for a file sequence</summary>
        public SequenceDetails checkSequence(string filename)
        {
            if (!bStartedLogging)
            {
                // The log goes to the startup log file beside the executing assembly.
                LogManager.start_file_logging(getLogFileName());
                bStartedLogging = true;
            }
            SequenceDetails details;
            // Defaults of one file and the given name are set first; detectSequence then supplies
            // the sequence length and writes the first file name into the 1000-character buffer.
            details.SeqSize = 1;
            details.filename = filename;
            StringBuilder first_filename = new StringBuilder(1000);
            details.SeqSize = detectSequence(filename, first_filename);
            details.filename = first_filename.ToString();
            return details;
        }

        public static string getLogFileName()
        {
            // The path is built by plain concatenation with a backslash, in the directory holding
            // the executing assembly.
            string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            return (directory + @"\voltaichd_startup.log");
        }

        /// <summary>
        /// Asks for the file one step after filename (delta 1) and returns the text written into
        /// the buffer.
        /// </summary>
        internal static string nextSequenceFilename(string filename)
        {
            StringBuilder result = new StringBuilder(1000);
            getSequenceFile(filename, 1, result);
            return result.ToString();
        }
    }
}
