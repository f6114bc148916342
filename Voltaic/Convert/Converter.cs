/*
 * Converts one camera transport-stream clip at a time into a chosen output format by calling
 * native demultiplexing, decoding, encoding and muxing routines, and reports progress while it
 * works. A caller first calls setConversion, which records the clip, its FormatDetails and the
 * trim and title options, then loads directory settings and Voltaic.ini overrides. The caller then
 * calls runConvert, which picks convertASF, convertAVCHD, convertFFMpegOnly or convert from the
 * output-format setting. Each path derives encoding parameters from the detected video stream,
 * reapplies the ini overrides, moves through numbered stages and writes status into the shared
 * progress value under lock(this). checkProgress copies that value for pollers, and stop sets a
 * flag that each stage checks before it continues. When the converter is built for joining,
 * successive clips go into one output file and the ASF encoder stays alive across calls until
 * endFullConversion.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Voltaic.Convert;
using System.Reflection;
using System.Text;
using Voltaic.Util;
using Voltaic.UI.Properties;

using conversionDLL;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel.Design.Serialization;

namespace Voltaic.Convert
{
	/// <summary>
	/// Keeps all per-clip state in fields that every conversion path reads and overwrites, so a
	/// conversion's settings come from the most recent setConversion, extractParameters and
	/// extractOverrides calls on this instance.
	/// </summary>
	class Converter 
	{
        /// <summary>
        /// Values compared with Settings.Default.outputFormat; every path maps YouTube to ASF
        /// before choosing its outputs, and AVCHD selects the native path in runConvert.
        /// </summary>
        private const int FORMAT_ASF = 0;
        private const int FORMAT_AVI = 1;
        private const int FORMAT_MOV = 2;
        private const int FORMAT_YOUTUBE = 3;
        private const int FORMAT_AVCHD = 4;
        /// <summary>
        /// Codes compared with the result of ffmpeg.getAudioFormat: AC3 keeps the demultiplexed
        /// audio as .mpa, the MP2, MP3 and MP4 codes write it as .wav, and any other code stops the
        /// conversion with an error.
        /// </summary>
        private const int WAV_AC3 = 1;
        private const int WAV_MP2 = 2;
        /// <summary>
        /// Stored as files.audio_input_format on the ASF and AVCHD paths.
        /// </summary>
        private const int WAV_PCM = 2;
        private const int WAV_MP3 = 3;
        private const int WAV_MP4 = 4;

        /// <summary>
        /// Defaults for the encode; extractParameters and extractOverrides replace most of these
        /// before any ffmpeg pass reads them.
        /// </summary>
        String tempDir = "c:\\windows\\temp";
        String frame_rate = "25.0";
        String size = "1440x1080";
		String vcodec = "msmpeg4v2";
		String acodec = "wmav2";
		/// <summary>
		/// Codec pair used instead of vcodec and acodec when the final format is MOV.
		/// </summary>
		String qtvcodec = "mpeg4";
		String qtacodec = "pcm_s32le";
		String aspect = "16:9";
		/// <summary>
		/// ffmpeg bit-rate string with a k suffix; extractParameters picks 12000k, 24000k or 48000k
		/// from the quality setting.
		/// </summary>
		String bit_rate = "24000k";
		String audio_bitrate = "192k";
		String audio_channels = "2";
        /// <summary>
        /// Both flags are decided together in extractParameters, and inverse telecine always turns
        /// deinterlacing off.
        /// </summary>
        Boolean deinterlace = true;
        private bool inverse_telecine=false;
		private int pulldownCode = 0;
        private int makerCode = 0;
        private int modelCode = 0;
		/// <summary>
		/// Codec tags reach ffmpeg only when exactly four characters long, so an empty ini value
		/// leaves the codec's own tag in place.
		/// </summary>
		String atag = null;
		String vtag = null;
		/// <summary>
		/// Reset from the ini on each extractOverrides call and set to true during a run when no
		/// audio file comes out of a stage.
		/// </summary>
		Boolean skip_audio = false;
		Boolean ffmpegOnly = false;
        bool skip_yuv = false;
		/// <summary>
		/// Passed to ffmpeg.setMaxFramesToProcess at the start of runConvert; extractOverrides
		/// resets it to -1 when the ini has no framelimit key.
		/// </summary>
		int framelimit = -1;
        /// <summary>
        /// These four values go to ASFEncoder.setQuality together and are printed by
        /// renderASFOptions in the same order.
        /// </summary>
        int complexity = 2;
        int qp = 10;
        int maxKeyFrameDist = 6;
        int numBFrames = 1;
        /// <summary>
        /// While false, the paths below replace the YUV temp file with a named-pipe path.
        /// </summary>
        bool doSequentialConversion = false;
        /// <summary>
        /// Set by stop and read under the lock at every stage boundary and in every catch block; no
        /// method here clears it.
        /// </summary>
        bool bStopping = false;
        int finalFormat = 0;
        /// <summary>
        /// Created on the first conversion of this instance and reused for later joined clips;
        /// endFullConversion finishes it and drops the reference.
        /// </summary>
        ASFEncoder asfEncoder = null;
        /// <summary>
        /// Filled by extractParameters from the chosen video codec; duration is that codec's value
        /// divided by 1000.
        /// </summary>
        double fps = 23.976;
        double duration = 0.0;

		/// <summary>
		/// Read from settings in setConversion, and overwritten with the source folder by
		/// checkOutputDir when output goes beside the source.
		/// </summary>
		String outDir = "c:\\windows\\temp";
		Boolean deleteTempFiles = true;
        /// <summary>
        /// Set to the output base name at the start of each path, so temp files carry the same name
        /// as the output.
        /// </summary>
        String tempFileName = "voltaic";
        /// <summary>
        /// Remembers the output path chosen for the first joined clip so that later clips write
        /// into the same file.
        /// </summary>
        String joinedFileName = "";

        /// <summary>
        /// Win32 ini reader used by readSetting; it copies the value for the key, or the given
        /// default when the key is absent, into retVal.
        /// </summary>
        [DllImport("kernel32")]private static extern int GetPrivateProfileString(String section,String key,String def,StringBuilder retVal,int size,String filePath);
		
		/// <summary>
		/// Replaced by the video codec's width and height in extractParameters before size is built
		/// from them.
		/// </summary>
		int width=4;
		int height=3;
        LogManager log = new LogManager();
        /// <summary>
        /// Status shared with checkProgress; the conversion paths change it inside lock(this) so a
        /// poller copying it under the same lock sees each group of updates together.
        /// </summary>
        ConvProgress progress;
        /// <summary>
        /// Tells checkProgress whether a native routine can report a percentage; each path sets it
        /// when its first stage starts.
        /// </summary>
        Processor processor = Processor.NONE;
        bool promptUser = true;
        String filename = null;
        FormatDetails details;
        String outname = null;
        Boolean addTitle = false;
        Boolean doTrim = false;
        TrimPoints trim;
        bool extractAudio = false;
        /// <summary>
        /// Incremented by every setConversion call, so the first clip after construction sees 1;
        /// the ASF and AVCHD paths treat 1 as the start of a new joined output.
        /// </summary>
        int nConversionCount = 0;
        bool bJoin = false;

        /// <summary>
        /// bJoin is fixed for the life of the instance and decides whether successive clips share
        /// one output file.
        /// </summary>
        public Converter(bool bJoin)
        {
            this.bJoin = bJoin;
        }

        /// <summary>
        /// Finishes a multi-clip ASF output; nulling the field turns a second call into a no-op,
        /// and the next first-clip conversion creates a fresh encoder.
        /// </summary>
        public void endFullConversion()
        {
            if (asfEncoder != null)
            {
                asfEncoder.endFullConversion();
                asfEncoder = null;
            }
        }

        /// <summary>
        /// Must run before runConvert for each clip: it stores the inputs, resets progress to
        /// NOTSTARTED and loads directories and ini overrides.
        /// </summary>
        public void setConversion(String filename, FormatDetails details, String outname, Boolean addTitle, Boolean doTrim, TrimPoints trim)
        {
            // Counted before anything else, so the conversion paths can tell the first clip of a
            // joined output from the ones after it.
            nConversionCount++;
            progress.percentage = 0.0;
            this.filename = filename;
            this.details = details;
            this.outname = outname;
            this.addTitle = addTitle;
            this.doTrim = doTrim;
            this.trim = trim;
            lock(this)
            {
                progress.filename = filename;
                // Only the ffmpeg-only path has a single stage; convertASF raises this to 5 once
                // it starts.
                progress.nstages = (ffmpegOnly?1:3);
                progress.status = ConvStatus.NOTSTARTED;
                progress.stage = 1;
                progress.details = null;
                // -1.0 marks the percentage as not yet known, the same value checkProgress reports
                // when no native processor is active.
                progress.percentage = -1.0;
                progress.bShowError = true;
            }

            // tempDir keeps its previous value when the setting is null or empty, while outDir is
            // taken from the setting every time.
            if (Settings.Default.tempDirectoryLocation != null && (!Settings.Default.tempDirectoryLocation.Equals("")))
                tempDir = Settings.Default.tempDirectoryLocation;
				outDir = Settings.Default.outputDirectoryLocation;

            extractAudio = Settings.Default.extractAudio;
            // Runs here so that ffmpegOnly and framelimit from the ini are already set when
            // runConvert reads them.
            extractOverrides(details);
        }

        /// <summary>
        /// Derives frame rate, deinterlace mode, quality, frame size and duration from the stream
        /// and settings; the paths call extractOverrides right after it so ini values still take
        /// precedence.
        /// </summary>
        private void extractParameters(FormatDetails details)
        {
            int videoIndex = (-1);
            // The last codec whose type is Video is the one used, and audio and other types are
            // skipped; details must list at least one Video codec, because videoIndex stays -1
            // otherwise.
            for (int i=0; i<details.nCodecs; i++)
            {
                if (!"Audio".Equals(details.codecs[i].codec_type_name))
                {
                    if ("Video".Equals(details.codecs[i].codec_type_name))
                    {
                        videoIndex = i;
                    }
                }
            }

            fps = details.codecs[videoIndex].fps1000;
            // Values above 1000 are treated as thousandths: a stored 29970 becomes 29.97, while a
            // stored 25 stays 25.
            if (fps>1000.0)
            {
                fps = fps / 1000.0;
            }
            frame_rate = VoltaicUtils.convertFrameRate(fps);

            // Inverse telecine takes precedence over any deinterlacing choice; without it,
            // deinterlacing is on unless its type is NONE.
            if (Settings.Default.performInvTelecine)
            {
                deinterlace = false;
                inverse_telecine = true;
                pulldownCode = Settings.Default.invTelecineType;
            }
            else if (Settings.Default.deinterlacingType == VoltaicConstants.DEINTERLACING_TYPE_NONE)
            {
                deinterlace = false;
                inverse_telecine = false;                
            }
			else
			{
				deinterlace = true;
                inverse_telecine = false;
			}
            // videoQuality 0 to 2 gives 12000k with qp 10, 3 to 7 gives 24000k with qp 4, and 8 or
            // more gives 48000k with qp 2; complexity is 2 in every band.
            if (Settings.Default.videoQuality<3)
            {
                complexity = 2;
                qp = 10;
                bit_rate = "12000k";
            }
            else if (Settings.Default.videoQuality<8)
            {
                complexity = 2;
                qp = 4;
                bit_rate = "24000k";
            }
            else
            {
                complexity = 2;
                qp = 2;
                bit_rate =  "48000k";
            }
            width = details.codecs[videoIndex].width;
            height = details.codecs[videoIndex].height;
            // The aspect ratio is set to 16:9 whatever the frame size is.
            aspect = "16:9";
            // A coded height of 1088 is shown as 1080, so a 1920x1088 stream yields the size
            // string 1920x1080.
            if (height==1088)
            {
                height = 1080;
            }

            size = String.Concat(width, "x", height);
            // Divided by 1000, so a codec value of 90500 gives a duration of 90.5.
            duration = (details.codecs[videoIndex].duration/1000.0);
            makerCode = details.makerCode;
            modelCode = details.modelCode;
        }

		/// <summary>
		/// Runs the whole conversion on the calling thread and blocks until it ends; the finally
		/// releases ffmpeg state and closes the log file even when a path throws.
		/// </summary>
		public void runConvert()
		{
            lock(this)
            {
                progress.filename = filename;
                progress.nstages = (ffmpegOnly? 1 : 3);
                progress.status = ConvStatus.INPROGRESS;
                progress.stage = 1;
                progress.details = null;
                progress.percentage = -1.0;
            }

            try
            {
                // Each conversion writes its log to the file named by getLogFileName, closed again
                // in the finally.
                LogManager.start_file_logging(getLogFileName());
                ffmpeg.doInit();
                // framelimit was loaded from the ini by setConversion; -1 is its default.
                ffmpeg.setMaxFramesToProcess(framelimit);
                ffmpeg.setFileSize(details.file_size);
                finalFormat = Settings.Default.outputFormat;
                // YouTube output is produced through the ASF path; only the resolution setting
                // differs, and convertASF reads that later.
                if (finalFormat == FORMAT_YOUTUBE)
                    finalFormat = FORMAT_ASF;
                bool asfFormat = (finalFormat == FORMAT_ASF);
                bool avchdFormat = (finalFormat == FORMAT_AVCHD);
                // ASF and AVCHD are checked first, so the ffmpegOnly ini flag only matters for AVI
                // and MOV output.
                if (asfFormat)
                {
                    convertASF(filename, details.nSeqSize);
                }
                else if (avchdFormat)
                {
                    convertAVCHD(filename, details.nSeqSize);
                }
                else if (ffmpegOnly)
                {
                    convertFFMpegOnly(filename, "");
                }
                else
                {
                    convert(filename, details.nSeqSize);
                }
            }
            finally
            {
                ffmpeg.doCleanup();
                LogManager.end_file_logging();
                ffmpeg.resetPercentage();
            }
		}

        /// <summary>
        /// The log sits next to the executing assembly, not in tempDir or outDir.
        /// </summary>
        public static String getLogFileName()
        {
            String strExeFolderPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            strExeFolderPath += "\\voltaichd.log";
            return strExeFolderPath;
        }
		
		/// <summary>
		/// Returns a copy taken under the lock, so the caller can read it while the conversion
		/// keeps changing the original.
		/// </summary>
		public ConvProgress checkProgress(){
            ConvProgress dup;

            lock (this)
            {
                dup = (ConvProgress)progress.Clone();
                // Each of the three native processors reports through ffmpeg.getPercentage; NONE
                // and WMENCODER give -1.0.
                if (processor == Processor.FFMPEG)
                {
                    dup.percentage = ffmpeg.getPercentage();

                }
                else if (processor == Processor.ASFMUXER)
                {
                    dup.percentage = ffmpeg.getPercentage();
                    
                }
                else if (processor == Processor.NATIVEAVCHD)
                {
                    dup.percentage = ffmpeg.getPercentage();
                    
                }
                else
                {
                    dup.percentage = -1.0;
                }
            }
            return dup;
		}

		/// <summary>
		/// Runs one ffmpeg pass over fixed sample paths, deleting any earlier output first; it does
		/// not touch progress or the log.
		/// </summary>
		public void test()
		{
			String infile = "c:\\dev\\voltaicPC\\samples\\waiting.avi";
			String outfile = "c:\\dev\\voltaicPC\\samples\\results\\waiting.wmv";
			if (File.Exists(outfile))
				File.Delete(outfile);
			ffmpeg ff = new ffmpeg();
			try {
				ff.Open();
				ff.SetOption("i", infile);
				ff.Execute(outfile);

			} catch (Exception e) {
				throw e;
            } finally {
				ff.Close();
			}
		}

        /// <summary>
        /// With SAME_AS_SOURCE it writes the source file's folder into the stored settings and
        /// outDir, then fails with an ERROR status if that folder cannot be written; any other
        /// directory type returns true without checks.
        /// </summary>
        private bool checkOutputDir(String infile)
        {
            // if the output is going to the same folder as the source file, keep the source file type
            if (Settings.Default.outputDirectoryType == (int)VoltaicUtils.OutputDirectoryType.SAME_AS_SOURCE)
            {
                Settings.Default.outputDirectoryLocation = VoltaicUtils.extractDirectory(infile);
                outDir = Settings.Default.outputDirectoryLocation;
                if (!VoltaicUtils.isWriteable(outDir))
                {
                    lock (this)
                    {
                        progress.status = ConvStatus.ERROR;
                        progress.details = "The output directory '" + outDir + "' is not writeable.\nPlease change this to a valid directory in Tools | Preferences";
                    }
                    return false;
                }
            }
            return true;
        }
		
		/// <summary>
		/// Three-stage path for AVI and MOV: demultiplex the stream into video and audio temp
		/// files, decode the video to YUV, then encode both with ffmpeg; its ASF branch only
		/// reports the file name.
		/// </summary>
		public void convert(String infile, int nSeqSize)
		{
            processor = Processor.NONE;
            String basename = outname;
            bool bDeleteAVIOnError = false;
            bool bDeleteWMVOnError = false;
            // Freed in the finally block below, as in convertASF.
            nint context = ffmpeg.getFormatContext(filename, nSeqSize);

            finalFormat = Settings.Default.outputFormat;
            if (finalFormat == FORMAT_YOUTUBE)
                finalFormat = FORMAT_ASF;

            // Runs before the file names are built because it may change outDir.
            if (!checkOutputDir(infile))
            {
                return;
            }

            tempFileName = basename;
            FileList files = default(FileList);
            files.infile = infile;
			// Intermediate files go to tempDir under the output base name, while final outputs and
			// the full-audio extract go to outDir.
			files.mpv_file = tempDir+"\\"+tempFileName+".mpv";
			files.audio_orig_file = tempDir+"\\"+tempFileName+".mpa";
            files.yuv_file = tempDir + "\\" + tempFileName + ".yuv";
            files.audio_input_file = tempDir + "\\" + tempFileName + ".ac3";
            files.audio_full_extract = outDir + "\\" + basename + ".ac3";
			files.audio_orig_format = WAV_AC3;
			files.avi_file = outDir+"\\"+basename+".avi";
            files.wmv_file = outDir + "\\" + basename + ".wmv";
            files.mov_file = outDir + "\\" + basename + ".mov";
            files.avchd_file = "";
            files.wav_file = "";
            files.wav_file_out = outDir + "\\" + basename + ".wav";

            // The format reported by ffmpeg replaces the AC3 default; for the MP2, MP3 and MP4
            // codes the demultiplexed audio is written as .wav instead of .mpa.
            files.audio_orig_format = ffmpeg.getAudioFormat(context);
            if (files.audio_orig_format == WAV_AC3)
            {

            }
            else if ((files.audio_orig_format == WAV_MP2)
                    || (files.audio_orig_format == WAV_MP3)
                    || (files.audio_orig_format == WAV_MP4))
            {
                files.audio_orig_file = tempDir + "\\" + tempFileName + ".wav";
            }
            else
            {
                // An unknown audio format ends the run before any file is touched; bShowError
                // stays set so the caller shows the message.
                lock (this)
                {
                    progress.status = ConvStatus.ERROR;
                    progress.details = "Unable to process the audio format in the video file";
                    progress.bShowError = true;
                }
                return;
            }

            // Only AVI and MOV get a de-duplicated name: if clip.avi exists the output becomes
            // clip_1.avi.
            if (finalFormat == FORMAT_AVI)
            {
                files.avi_file = findUniqueOutputFilename();
            }
            else if (finalFormat == FORMAT_MOV)
            {
                files.mov_file = findUniqueOutputFilename();
            }
            String outfile = files.avi_file;
            if (finalFormat == FORMAT_MOV)
                outfile = files.mov_file;

            // The pipe prefix is turned into a Windows named-pipe path where it is handed to
            // ffmpeg.
            if (!doSequentialConversion)
            {
                files.yuv_file = "pipe\\"+tempFileName+".yuv";
            }

            // Clears leftovers from an earlier run; this matters for the .ac3 copy below, because
            // File.Copy throws when the target already exists.
            if (!deleteFilesForStartup(files))
            return;

            // The checks run in the order temp exists, output exists, output writeable, temp
            // writeable, and the first one that fails sets ERROR and returns.
            if (!Directory.Exists(tempDir))
            {
                lock (this)
                {
                    progress.status = ConvStatus.ERROR;
                    progress.details = "The temporary directory '" + tempDir + "' does not exist,\nplease change this to a valid directory in Tools | Preferences";
                }
                return;
            }
            if (!Directory.Exists(outDir))
            {
                lock (this)
                {
                    progress.status = ConvStatus.ERROR;
                    progress.details = "The output directory '" + outDir + "' does not exist.\nPlease change this to a valid directory in Tools | Preferences";
                }
                return;
            }
            if (!VoltaicUtils.isWriteable(outDir))
            {
                lock (this)
                {
                    progress.status = ConvStatus.ERROR;
                    progress.details = "The output directory '" + outDir + "' is read only.\nPlease change this to a valid directory in Tools | Preferences";
                }
                return;
            }
            if (!VoltaicUtils.isWriteable(tempDir))
            {
                lock (this)
                {
                    progress.status = ConvStatus.ERROR;
                    progress.details = "The temporary directory '" + tempDir + "' is read only.\nPlease change this to a valid directory in Tools | Preferences";
                }
                return;
            }
			try {

                // processor switches to FFMPEG before demultiplexing begins, so checkProgress
                // reports ffmpeg's percentage from here on.
                lock (this)
                {
                    processor = Processor.FFMPEG;
                    log.startStage("Transport Stream Demultiplexer");
                    log.log(FileDetails.renderDetails(details));
                }

                // With trimming on, the trim points decide which part of the stream reaches the
                // temp files.
                if (doTrim)
                {
                    xport.splitMTSWithTrim(infile, nSeqSize, files.mpv_file, files.audio_orig_file, trim);
                }
                else
                {
                    xport.splitMTSFile(infile, nSeqSize, files.mpv_file, files.audio_orig_file);
                }

                // Each stage boundary checks bStopping under the lock; returning here still runs
                // the finally, which removes the temp files.
                lock (this)
                {
                    if (bStopping)
                    {
                        log.endStage("User Aborted");
                        progress.status = ConvStatus.USERSTOPPED;
                        return;
                    }
                    log.endStage("Created temporary files in "+tempDir);
                    progress.stage = 2;
                    log.startStage("H.264/AVC Decoder");
                }

                // Overrides run after the derived values so an ini entry always wins over what was
                // read from the stream.
                extractParameters(details);
                extractOverrides(details);

                // A missing audio temp file means the stream had no audio; the encode then takes
                // only the YUV input.
                if (File.Exists(files.audio_orig_file))
                {
                    // Full-audio extraction is optional, so its errors are only logged and the
                    // conversion goes on.
                    if (extractAudio) // i.e. the one in the settings
                    {
                        try
                        {
                            convertAudio(files.audio_orig_file, files.wav_file_out, false);
                        }
                        catch (Exception e1)
                        {
                            // this may be mostly due to a minor error
                            log.log("Unable to extract Audio, ignoring error: " + e1.Message);
                        }
                    }
                    // The encode reads audio from this .ac3 copy in tempDir, not from the
                    // demultiplexed file itself.
                    File.Copy(files.audio_orig_file, files.audio_input_file);
                }
                else
                {
                    skip_audio = true;
                    log.log("No audio in video file, skipping audio");
                }


                // With skipYUV set in the ini the decoder is not run, and the encode still reads
                // from files.yuv_file.
                if (!skip_yuv)
                {
                    try
                    {
                        // Decoder errors are logged and ignored so that a truncated clip still
                        // produces output from the frames that were decoded.
                        decode.decodeMPV(files.mpv_file, files.yuv_file, true);
                    }
                    catch (Exception dc)
                    {
                        log.log("Stage Not Completed Fully: " + dc.Message);
                        log.log("Ignoring the error (usually indicates truncated file)");
                    }
                }
                lock (this)
                {
                    if (bStopping)
                    {
                        log.endStage("User Aborted");
                        progress.status = ConvStatus.USERSTOPPED;
                        return;
                    }
                    log.endStage("Created Temporary File "+files.yuv_file);
                    progress.stage = 3;
                    log.startStage("Encode Video File");
                    log.log(renderFFMpegOptions());
                }
				// ############# FFmpeg part

				ffmpeg ff = new ffmpeg();

				try {
					ff.Open();

                    // Rate and size are set before the first input so ffmpeg applies them to the
                    // raw YUV stream, which carries neither.
                    ff.SetOption("r", frame_rate);
					ff.SetOption("s", size);
                    // A pipe path gets the device prefix so ffmpeg opens the named pipe instead of
                    // a file under the current directory.
                    if (files.yuv_file.StartsWith("pipe\\")) {
                        ff.SetOption("i", "\\\\.\\" + files.yuv_file);
                    } else {
                        ff.SetOption("i", files.yuv_file);
                    }

                    if (!skip_audio)
                    {
                        ff.SetOption("i", files.audio_input_file);
						ff.SetOption("ac", audio_channels);
						ff.SetOption("ab", audio_bitrate);

                        // MOV uses the QuickTime codec pair and every other format the default
                        // pair; renderFFMpegOptions makes the same choice for the log.
                        if (finalFormat==FORMAT_MOV)
                        {
                            ff.SetOption("acodec", qtacodec);
                        }
                        else
                        {
                            ff.SetOption("acodec", acodec);
                        }
                        if ((atag != null) && (atag.Length == 4))
                            ff.SetOption("atag", atag);
                    }

                    if (finalFormat == FORMAT_MOV)
                    {
                        ff.SetOption("vcodec", qtvcodec);
                    }
                    else
                    {
                        ff.SetOption("vcodec", vcodec);
                    }
					if ((vtag!=null)&&(vtag.Length==4))
                        ff.SetOption("vtag", vtag);
                    ff.SetOption("aspect", aspect);
                    ff.SetOption("b", bit_rate);
                    // deinterlace is a flag option, so an empty value is passed.
                    if (deinterlace)
                        ff.SetOption("deinterlace", "");

                    // A failed or stopped encode leaves a partial file, deleted in the finally block.
                    bDeleteAVIOnError = true;
                    ff.Execute(outfile);

                    // A stop during the encode returns here with bDeleteAVIOnError still true, so
                    // the finally removes the partial output.
                    lock (this)
                    {
                        if (bStopping)
                        {
                            log.endStage("User Aborted");
                            progress.status = ConvStatus.USERSTOPPED;
                            return;
                        }
                        log.endStage("Final File written to "+outfile);
                        progress.status = ConvStatus.INPROGRESS;
                    }
                } finally {
					ff.Close();
				}
				// ############# Final Stage
                    
                if (finalFormat != FORMAT_ASF)
                {
                    // For AVI and MOV the encoded file is the final result, so clearing
                    // bDeleteAVIOnError keeps it.
                    lock (this)
                    {
                        progress.status = ConvStatus.COMPLETED;
                        progress.final_filename = outfile;
                    }
                    bDeleteAVIOnError = false;
                }
                else
                {
                    try
                    {
						lock (this)
						{
							// WMENCODER is not one of the processors checkProgress reads a
							// percentage for, so pollers see -1.0 during this stage.
							processor = Processor.WMENCODER;
							progress.stage = 4;
							log.startStage("Windows Media Encoder");
						}

						String outWmvFile = outDir + "\\" + basename + ".wmv";
						lock (this)
						{
							if (bStopping)
							{
								log.endStage("User Aborted");
								progress.status = ConvStatus.USERSTOPPED;
								return;
							}
							log.endStage("Final File written to "+outWmvFile);
							progress.status = ConvStatus.COMPLETED;
							progress.final_filename = outWmvFile;
						}
                    }
                    catch (Exception e2)
                    {
                        // An error in this branch keeps the AVI and selects the longer error text
                        // in the outer catch.
                        bDeleteAVIOnError = false;
                        bDeleteWMVOnError = true;
                        throw e2;   
                    }
                }
			} catch (Exception e) {
				// An exception that arrives after stop was called is reported as USERSTOPPED
				// rather than ERROR.
				lock (this)
				{
					if (bStopping)
					{
						log.endStage("User Aborted");
						progress.status = ConvStatus.USERSTOPPED;
						return;
					}
					progress.status = ConvStatus.ERROR;
                    String detail = null;
                    if (e != null)
                    {
                        // The extra guidance is only appended when the failure came from the WMV
                        // stage, which is the only place bDeleteWMVOnError is set.
                        if ((e.Message != null) && (bDeleteWMVOnError != false))
                            detail = e.Message + ". \nWindows Media Player v11 may not be installed on this machine. \nPlease refer to DaldeBex FAQ (http://daldebex.example/volpc-faq#wmv)";
                        else
                            detail = e.Message;
                    }
					progress.details = detail;
					// bShowError is cleared for exceptions, while the validation errors above
					// leave it as setConversion set it.
					progress.bShowError = false;
					log.endOnError(detail);
				}
			} finally {
                // Runs on success, error and stop alike; delete failures are swallowed so that
                // cleanup never replaces the reported outcome.
                if (deleteTempFiles)
                {
                    try
                    {
                        if (!skip_yuv)
                            Delete(files.yuv_file);
                        Delete(files.audio_input_file);
                        Delete(files.audio_orig_file);
                        Delete(files.mpv_file);
                        if (bDeleteAVIOnError)
                            Delete(outfile);
                    }
                    catch (Exception e1)
                    {
                    }
                }
				// now release the context
				ffmpeg.freeFormatContext(context);
			}
		}
		
		/// <summary>
		/// Removes temp and extract files left from an earlier run and returns false with an ERROR
		/// status if one cannot be removed, so callers return at once.
		/// </summary>
		private bool deleteFilesForStartup(FileList files)
		{
			try {
				Delete(files.mpv_file);
				Delete(files.audio_orig_file);
				// With skipYUV on, an existing YUV file is kept so the encode can read it.
				if (!skip_yuv)
					Delete(files.yuv_file);
				Delete(files.audio_input_file);
			} catch (Exception e) {
				lock (this)
				{
					progress.status = ConvStatus.ERROR;
					progress.details = e.Message;
					return false;
				}
			}
			// The second group covers full-audio outputs; its error text names files.avi_file
			// whichever of these files failed.
			try {
				Delete(files.audio_full_extract);
                Delete(files.wav_file_out);
                Delete(files.wav_file);
			} catch (Exception e) {
				lock (this)
				{
					progress.status = ConvStatus.ERROR;
					progress.details = "Unable to delete the file " + files.avi_file + ".\nPlease make sure this file is not currently open.";
					return false;
				}
			}
			return true;
		}

        /// <summary>
        /// Builds outDir plus outname with the extension for finalFormat and numbers it until no
        /// file of that name exists; the ASF and YouTube case gets .wmv.
        /// </summary>
        private String findUniqueOutputFilename()
        {
            String ext = "";
            if (finalFormat == FORMAT_AVI)
                ext = ".avi";
            else if (finalFormat == FORMAT_MOV)
                ext = ".mov";
            else if (finalFormat == FORMAT_AVCHD)
                ext = ".m2ts";
            else
                ext = ".wmv";

            String uniqueName = outDir + "\\" + outname + ext;

            int nAttempt = 0;
            // If clip.wmv and clip_1.wmv exist the result is clip_2.wmv; after the attempt cap the
            // last candidate is returned even if it exists.
            while (File.Exists(uniqueName) && nAttempt<1000000)
            {
                nAttempt++;
                uniqueName = outDir + "\\" + outname + "_" + nAttempt + ext;
            }
            return uniqueName;
        }

        /// <summary>
        /// Reads every tunable from the Voltaic section of Voltaic.ini, passing the current value
        /// as default so an absent key leaves that value unchanged.
        /// </summary>
        private void extractOverrides(FormatDetails details)
        {
            frame_rate = readSetting("frame_rate", frame_rate);
            bit_rate = readSetting("bit_rate", bit_rate);
            size = readSetting("size", size);
            vcodec = readSetting("vcodec", vcodec);
            acodec = readSetting("acodec", acodec);
            qtvcodec = readSetting("qtvcodec", qtvcodec);
            qtacodec = readSetting("qtacodec", qtacodec);
            aspect = readSetting("aspect", aspect);
            String def = readSetting("deinterlace", System.Convert.ToString(deinterlace));
            // The comparison ignores case, so "true" works as for the flags below, and the default
            // from Boolean.ToString ("True") round-trips.
            deinterlace = "True".Equals(def, StringComparison.OrdinalIgnoreCase);
            audio_bitrate = readSetting("audio_bitrate", audio_bitrate);
            audio_channels = readSetting("audio_channels", audio_channels);
            atag = readSetting("atag", atag);
            vtag = readSetting("vtag", vtag);

            // These flags must equal "true" exactly, so "True" counts as false; deleteTempFiles
            // stays on unless its key holds some other value.
            deleteTempFiles = "true".Equals(readSetting("deleteTempFiles", "true"));
            ffmpegOnly = "true".Equals(readSetting("ffmpegOnly", "false"));
            skip_yuv = "true".Equals(readSetting("skipYUV", "false"));
            skip_audio = "true".Equals(readSetting("skipAudio", "false"));
            // A value that does not parse as an integer is ignored and the previous value is kept.
            try
            {
                complexity = System.Convert.ToInt32(readSetting("complexity", System.Convert.ToString(this.complexity)));
            }
            catch (Exception e)
            {
            }
            try
            {
                qp = System.Convert.ToInt32(readSetting("qp", System.Convert.ToString(this.qp)));
            }
            catch (Exception e)
            {
            }
            try
            {
                // framelimit, maxKeyFrameDist and numBFrames use fixed defaults, so a missing key
                // resets them to -1, 6 and 1 rather than keeping earlier values.
                framelimit = System.Convert.ToInt32(readSetting("framelimit", "-1"));
            }
            catch (Exception e)
            {
            }
            try
            {
                maxKeyFrameDist = System.Convert.ToInt32(readSetting("maxKeyFrameDist", "6"));
            }
            catch (Exception e)
            {
            }
            try
            {
                numBFrames = System.Convert.ToInt32(readSetting("numBFrames", "1"));
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Single-stage path in which ffmpeg reads the source clip directly and writes outDir plus
        /// the base name with .avi, deleting any file of that name first rather than choosing a
        /// unique one.
        /// </summary>
        public void convertFFMpegOnly(String infile, String outdir)
        {
            String basename = outname;
            String outfile = outDir+"\\"+basename+".avi";


            try
            {

                lock (this)
                {
                    log.startStage("FFMPEG");
                    log.log(FileDetails.renderDetails(details));
                    progress.stage = 1;
                    log.log(renderFFMpegOptions());
                }

                // Delete throws if the old output cannot be removed, and the catch below turns
                // that into an ERROR status.
                Delete(outfile);
                ffmpeg ff = new ffmpeg();

				try {
					ff.Open();

                    // The source file is the only input here, so rate and size act on that input
                    // rather than on a raw stream.
                    ff.SetOption("r", frame_rate);
					ff.SetOption("s", size);
					ff.SetOption("i", infile);

					ff.SetOption("ac", audio_channels);
					ff.SetOption("ab", audio_bitrate);

					ff.SetOption("acodec", acodec);
                    if ((atag != null) && (atag.Length == 4))
                        ff.SetOption("atag", atag);

                    ff.SetOption("vcodec", vcodec);
					if ((vtag!=null)&&(vtag.Length==4))
                        ff.SetOption("vtag", vtag);
                    ff.SetOption("aspect", aspect);
                    ff.SetOption("b", bit_rate);
                    if (deinterlace)
                        ff.SetOption("deinterlace", "");

                    // Execute blocks until ffmpeg finishes; the stop check right after it catches
                    // a stop requested during the encode.
                    ff.Execute(outfile);
                    lock (this)
                    {
                        if (bStopping)
                        {
                            log.endStage("User Aborted");
                            progress.status = ConvStatus.USERSTOPPED;
                            return;
                        }
                        progress.status = ConvStatus.COMPLETED;
                        progress.final_filename = outfile;
                        log.endStage("Written out file to "+outfile);
                    }                    
                } finally {
					ff.Close();
				}
			} catch (Exception e) {
				// As in the other paths, an exception that follows a stop request is reported as
				// USERSTOPPED.
				lock (this)
				{
					if (bStopping)
					{
						log.endStage("User Aborted");
						progress.status = ConvStatus.USERSTOPPED;
						return;
					}
					progress.status = ConvStatus.ERROR;
					progress.details = e.Message;
					log.endStage(e.Message);
				}
			}
		}

        /// <summary>
        /// Builds the options text written to the log, choosing codecs the way convert does so the
        /// log matches what ffmpeg received.
        /// </summary>
        private String renderFFMpegOptions()
        {
            String myAudioCodec = acodec;
            String myVideoCodec = vcodec;
            if (finalFormat == FORMAT_MOV)
            {
                myAudioCodec = qtacodec;
                myVideoCodec = qtvcodec;
            }
            return "video options:\n\tframe rate = "+frame_rate+"\n\tsize = "+size
            +"\n\taudio codec = "+myAudioCodec+"\n\taudio channels = "+audio_channels+"\n\taudio bit rate = "+audio_bitrate
            +"\n\tvideo codec = "+myVideoCodec+"\n\taspect ratio = "+aspect
            +"\n\tbit rate = "+bit_rate+"\n\tdeinterlace = "+deinterlace+"\n";
        }

        /// <summary>
        /// Builds the settings text logged before the ASF encode; for YouTube output it shows the
        /// YouTube resolution instead of the normal one.
        /// </summary>
        private String renderASFOptions()
        {
            String resolution = Settings.Default.outputResolution.ToString();
            if (Settings.Default.outputFormat == FORMAT_YOUTUBE)
            {
                resolution = Settings.Default.youtubeResolution.ToString();
            }
            return ("Conversion Options\n\tExtract Full Audio = " + (extractAudio ? "true" : "false")
            + "\n\tOutput Resolution = " + resolution
            + "\n\tQuality =  (" + complexity + ", " + qp + ", " + maxKeyFrameDist + ", " + numBFrames + ")"
            + "\n\tDeinterlacing = " + Settings.Default.deinterlacingType
            + "\n\tInverse telecine = " + inverse_telecine
            + "\n");
        }

        /// <summary>
        /// Throws when the file still exists after deleting, so callers can treat a locked file as
        /// an error instead of writing over it.
        /// </summary>
        private void Delete(String filename)
		{
			if (File.Exists(filename))
			{
				File.Delete(filename);
			}
			if (File.Exists(filename))
			{
				throw new Exception("Unable to delete file "+filename);
			}
		}

		/// <summary>
		/// Opens Voltaic.ini relative to the current directory; the 255-character buffer caps how
		/// long a value can be, and the result is never null because StringBuilder.ToString never
		/// returns null.
		/// </summary>
		private String readSetting(String name, String def)
		{
			String filePath = ".\\Voltaic.ini";
			if (!File.Exists(filePath))
				filePath = "Voltaic.ini";
			StringBuilder retVal = new StringBuilder(255);
			GetPrivateProfileString("Voltaic", name, def, retVal, 255, filePath);
			return retVal.ToString();
		}
		
		public ProcessingLog getLog()
		{
			return log.getLog();
		}

        /// <summary>
        /// Sets the flag first and then aborts the decoder and ffmpeg; the running path sees the
        /// flag at its next check or in its catch block and reports USERSTOPPED.
        /// </summary>
        public void stop()
        {
            bStopping = true;
            decode.doabort();
            ffmpeg.doabort();
        }

        /// <summary>
        /// One ffmpeg pass from infile to outfile, with the output format left to ffmpeg; any old
        /// outfile is deleted first, and the ffmpeg handle is closed even on failure.
        /// </summary>
        private void convertAudio(String infile, String outfile, bool reduceChannels)
        {
            ffmpeg ffaudio = new ffmpeg();
            try
            {
                Delete(outfile);
                ffaudio.Open();
                ffaudio.SetOption("i", infile);
                // Downmixes to two channels when asked; the ASF path asks for this for the
                // encoder's WAV input.
                if (reduceChannels)
                    ffaudio.SetOption("ac", "2");
                ffaudio.Execute(outfile);
            }
            finally
            {
                ffaudio.Close();
            }
        }

		/// <summary>
		/// Five-stage path for ASF and YouTube output: demultiplex, convert audio to a stereo WAV,
		/// decode the video to YUV, then pass YUV, WAV and the format context to ASFEncoder.
		/// </summary>
		public void convertASF(String infile, int nSeqSize)
		{
            processor = Processor.NONE;
            String basename = outname;

            finalFormat = Settings.Default.outputFormat;
            if (finalFormat == FORMAT_YOUTUBE)
                finalFormat = FORMAT_ASF;

            // The context is opened before the checks below because the encoder and the
            // inverse-telecine step both need it later.
            nint context = ffmpeg.getFormatContext(filename, nSeqSize);

            if (finalFormat == FORMAT_ASF)
            {
                // Without the external media-format components the final step cannot run, so the
                // path stops before creating any file.
                if (!ASFEncoder.checkExternals())
                {
                    lock (this)
                    {
                        progress.status = ConvStatus.ERROR;
                        progress.details = "Windows Media Format is not installed, cannot complete final step. Please see DaldeBex FAQ (http://daldebex.example/volpc-faq) for more details.";
                        progress.bShowError = true;
                    }
                    return;
                }
            }

            if (!checkOutputDir(infile))
            {
                return;
            }
            
			tempFileName = basename;
            FileList files;
            files.infile = infile;
			files.mpv_file = tempDir+"\\"+tempFileName+".mpv";
			files.audio_orig_file = tempDir+"\\"+tempFileName+".mpa";
			files.audio_orig_format = WAV_AC3;
			files.yuv_file = tempDir+"\\"+tempFileName+".yuv";
            // The .2.wav in tempDir is the stereo input for the encoder, while the .wav in outDir
            // is the optional full-audio extract.
            files.wav_file = tempDir + "\\" + tempFileName + ".2.wav";
            files.audio_input_format = WAV_PCM;
            files.wav_file_out = outDir + "\\" + basename + ".wav";
            files.wmv_file = outDir + "\\" + basename + ".wmv";

            // not relevant for this type of target
            files.audio_input_file = "";
            files.audio_full_extract = "";
            files.avi_file = "";
            files.mov_file = "";
            files.avchd_file= "";
            files.audio_orig_format = ffmpeg.getAudioFormat(context);
            if (files.audio_orig_format == WAV_AC3)
            {
            }
            else if ((files.audio_orig_format == WAV_MP2)
                    || (files.audio_orig_format == WAV_MP3)
                    || (files.audio_orig_format == WAV_MP4))
            {
                files.audio_orig_file = tempDir + "\\" + tempFileName + ".wav";
            }
            else
            {
                lock (this)
                {
                    progress.status = ConvStatus.ERROR;
                    progress.details = "Unable to process the audio format in the video file";
                    progress.bShowError = true;
                }
                return;
            }

            // create appropriate wmv file output name
            if (bJoin)
            {
                // The first joined clip picks a unique name and later clips reuse it: clips 1, 2
                // and 3 all write to clip.wmv, or to clip_1.wmv if clip.wmv already existed.
                if (nConversionCount == 1)
                {
                    files.wmv_file = findUniqueOutputFilename();
                }
                else
                {
                    files.wmv_file = joinedFileName;
                }
                joinedFileName = files.wmv_file; // save it for next time round
            }
            else
            {
                files.wmv_file = findUniqueOutputFilename();
            }

            if (!doSequentialConversion)
            {
                files.yuv_file = "pipe\\"+tempFileName+".yuv";
            }
            

            // Clears leftovers before the checks below; the directory checks use Options in their
            // text where convert uses Preferences.
            if (!deleteFilesForStartup(files))
                return;
            if (!Directory.Exists(tempDir))
            {
                lock (this)
                {
                    progress.status = ConvStatus.ERROR;
                    progress.details = "The temporary directory '" + tempDir + "' does not exist,\nplease change this to a valid directory in Tools | Options";
                }
                return;
            }
            if (!Directory.Exists(outDir))
            {
                lock (this)
                {
                    progress.status = ConvStatus.ERROR;
                    progress.details = "The output directory '" + outDir + "' does not exist.\nPlease change this to a valid directory in Tools | Options";
                }
                return;
            }
            if (!VoltaicUtils.isWriteable(outDir))
            {
                lock (this)
                {
                    progress.status = ConvStatus.ERROR;
                    progress.details = "The output directory '" + outDir + "' is read only.\nPlease change this to a valid directory in Tools | Options";
                }
                return;
            }
            if (!VoltaicUtils.isWriteable(tempDir))
            {
                lock (this)
                {
                    progress.status = ConvStatus.ERROR;
                    progress.details = "The temporary directory '" + tempDir + "' is read only.\nPlease change this to a valid directory in Tools | Options";
                }
                return;
            }
			try {
                lock (this)
                {
                    processor = Processor.ASFMUXER;
                    // Split, audio, decode, encode and mux: five stages on this path.
                    progress.nstages = 5;
                    log.startStage("Transport Stream Demultiplexer");
                    log.log(FileDetails.renderDetails(details));
                }

                if (doTrim)
                {
                    xport.splitMTSWithTrim(infile, nSeqSize, files.mpv_file, files.audio_orig_file, trim);
                }
                else
                {
                    xport.splitMTSFile(infile, nSeqSize, files.mpv_file, files.audio_orig_file);
                }

                // The full-audio extract happens right after demultiplexing and its errors are
                // only logged; the audio is converted again below for the encoder.
                if ((!skip_audio) && extractAudio)
                {
                    try
                    {
                        Delete(files.wav_file_out);
                        log.log("Extracting full audio to " + files.wav_file_out);
                        convertAudio(files.audio_orig_file, files.wav_file_out, false);
                    }
                    catch (Exception e1)
                    {
                        // this may be mostly due to a minor error
                        log.log("Unable to extract Audio, ignoring error: " + e1.Message);
                    }
				}
                lock (this)
                {
                    if (bStopping)
                    {
                        log.endStage("User Aborted");
                        progress.status = ConvStatus.USERSTOPPED;
                        return;
                    }
                    log.endStage("Created temporary files in "+tempDir);
                    progress.stage = 2;
                    log.startStage("Audio Conversion");
                }

                // Called after demultiplexing, so the ini overrides apply on top of the values
                // derived from the stream.
                extractParameters(details);
                extractOverrides(details);

                // convert the audio to wav
                if (!skip_audio)
                {
                    // Unlike the full extract, a failure here is not caught and aborts the
                    // conversion through the outer catch.
                    convertAudio(files.audio_orig_file, files.wav_file, true);
                }

                lock (this)
                {
                    if (bStopping)
                    {
                        log.endStage("User Aborted");
                        progress.status = ConvStatus.USERSTOPPED;
                        return;
                    }
                    log.endStage("Audio File written to "+files.wav_file);
                    progress.status = ConvStatus.INPROGRESS;
                    progress.stage = 3;
                    log.startStage("H.264/AVC Decoder");
                }

                // With inverse telecine the format context is adjusted to 24p before decoding, and
                // setPulldown later passes the same flag to the encoder.
                if (inverse_telecine)
                {
                    ffmpeg.convertFormatContext24p(context);
                }
                
                if (!skip_yuv)
                {
                    try
                    {
                        // Errors are logged and ignored so a truncated clip still produces the
                        // frames decoded so far.
                        decode.decodeMPV(files.mpv_file, files.yuv_file, false);
                    }
                    catch (Exception dc)            
                    {
                        log.log("Stage Not Completed Fully: "+dc.Message);
                        log.log("Ignoring the error (usually indicates truncated file)");
                    }
                }

                lock (this)
                {
                    if (bStopping)
                    {
                        log.endStage("User Aborted");
                        progress.status = ConvStatus.USERSTOPPED;
                        return;
                    }
                    log.endStage("Created Temporary File "+files.yuv_file);
                    progress.stage = 4;
                    log.startStage("Encode Video File");
                    log.log(renderASFOptions());
                }

                // Checked after the audio stage so a clip whose audio produced no WAV is encoded
                // with video only.
                if (!File.Exists(files.wav_file))
                {
                    skip_audio = true;
                    log.log("No audio in video file, skipping audio");
                }

                try
                {
					lock (this)
					{
						processor = Processor.ASFMUXER;
						progress.stage = 5;
						log.startStage("Windows ASF Muxer");
					}

                    String outWmvFile = files.wmv_file;

                    String source ="";
                    // A pipe path gets the device prefix so the encoder opens the named pipe.
                    if (files.yuv_file.StartsWith("pipe")) {
                        source = "\\\\.\\" + files.yuv_file;
                    } else {
                        source = files.yuv_file;
                    }


                    // A new encoder is made only for the first conversion; later joined clips
                    // reuse the one kept in asfEncoder.
                    if (nConversionCount == 1)
                    {
                        asfEncoder = new ASFEncoder();
                    }

                    // The settings below are passed again for every clip, so each joined clip can
                    // carry its own quality, trim and overlay values.
                    asfEncoder.setQuality(complexity, qp, maxKeyFrameDist, numBFrames);
                    bool bRes = false;
                        asfEncoder.setDeinterlaceType(Settings.Default.deinterlacingType);
                        int resolution = Settings.Default.outputResolution;
                        if (Settings.Default.outputFormat == FORMAT_YOUTUBE)
                        {
                            resolution = Settings.Default.youtubeResolution;
                        }
                        // 720 maps to a 1280x720 display size and 540 to 960x540; every other
                        // resolution passes -1 for both.
                        if (resolution == VoltaicConstants.OUTPUT_RESOLUTION_720)
                        {
                            asfEncoder.setDisplaySize(1280, 720);
                        }
                        else if (resolution == VoltaicConstants.OUTPUT_RESOLUTION_540)
                        {
                            asfEncoder.setDisplaySize(960, 540);
                        }
                        else
                        {
                            asfEncoder.setDisplaySize(-1, -1);
                        }

                        asfEncoder.setDOFAdjustment(Settings.Default.dofRotate);
                        asfEncoder.setPulldown(inverse_telecine);
                    if (doTrim)
                    {
                        asfEncoder.setTrimPoints(trim);
                    }
                    asfEncoder.setAppending(Settings.Default.joinMovies);
                    // Only the first clip of a joined output gets the title; later clips pass an
                    // empty string.
                    if (addTitle)
                    {
                        if (nConversionCount == 1)
                        {
                            asfEncoder.setTitle(outname);
                        }
                        else
                        {
                            asfEncoder.setTitle("");
                        }
                    }
                    // Timecode overlay uses the camera maker and model codes and the recording
                    // time from details, with the format file read from the current directory.
                    asfEncoder.setShowTimeCode(Settings.Default.overlayTimecode, details.makerCode, details.modelCode, details.datetime, ".\\TimeCodeFormat.txt");

                    // initFullConversion runs once per output file, before its first convert2ASF
                    // call.
                    if (nConversionCount == 1)
                    {
                        asfEncoder.initFullConversion();
                    }

                    if (skip_audio)
                    {
                        bRes = asfEncoder.convert2ASF(source, null, context, files.wmv_file);
                    }
                    else
                    {
                        bRes = asfEncoder.convert2ASF(source, files.wav_file, context, files.wmv_file);
                    }

                    // Without join the encoder is finished after each clip; with join it stays
                    // open until the caller calls endFullConversion.
                    if (!bJoin)
                        endFullConversion();

                    // A false result is turned into an exception so it reaches the outer catch and
                    // gets the ERROR status.
                    if (!bRes)
                    {
                        throw new Exception("Error Converting to ASF");
                    }
                    
					lock (this)
					{
						if (bStopping)
						{
							log.endStage("User Aborted");
							progress.status = ConvStatus.USERSTOPPED;
							return;
						}
					}

					lock (this)
					{
						log.endStage("Final File written to "+outWmvFile);
						progress.status = ConvStatus.COMPLETED;
						progress.final_filename = outWmvFile;

					}
                }
                catch (Exception e2)
                {
                    throw e2;
                }
			} catch (Exception e) {
				lock (this)
				{
					if (bStopping)
					{
						log.endStage("User Aborted");
						progress.status = ConvStatus.USERSTOPPED;
						return;
					}
					progress.status = ConvStatus.ERROR;
                    String detail = e.Message;
					progress.details = detail;
					progress.bShowError = false;
					log.endOnError(detail);
				}
            } finally {
                // The stereo WAV is removed along with the other temp files, while any full-audio
                // extract in outDir is kept.
                if (deleteTempFiles)
                {
                    try
                    {
                        if (!skip_yuv)
                            Delete(files.yuv_file);
                        Delete(files.audio_input_file);
                        Delete(files.audio_orig_file);
                        Delete(files.mpv_file);
                        Delete(files.wav_file);
                    }
                    catch (Exception e1)
                    {
                    }
                }
				// now release the context
				ffmpeg.freeFormatContext(context);
			}
		}


        /// <summary>
        /// One native pass writes the clip straight to an .m2ts file, appending when joining after
        /// the first clip; no temp files or format context are used.
        /// </summary>
        public void convertAVCHD(String infile, int nSeqSize)
        {
            processor = Processor.NONE;
            String basename = outname;

            finalFormat = Settings.Default.outputFormat;
            if (finalFormat == FORMAT_YOUTUBE)
                finalFormat = FORMAT_ASF;

            if (!checkOutputDir(infile))
            {
                return;
            }

            tempFileName = basename;
            FileList files;
            files.infile = infile;
            files.mpv_file = tempDir + "\\" + tempFileName + ".mpv";
            files.audio_orig_file = tempDir + "\\" + tempFileName + ".mpa";
            files.audio_orig_format = WAV_AC3;
            files.yuv_file = tempDir + "\\" + tempFileName + ".yuv";
            files.wav_file = tempDir + "\\" + tempFileName + ".2.wav";
            files.audio_input_format = WAV_PCM;
            files.wav_file_out = outDir + "\\" + basename + ".wav";
            files.avchd_file = outDir + "\\" + basename + ".m2ts";

            // not relevant for this type of target
            files.wmv_file = "";
            files.audio_input_file = "";
            files.audio_full_extract = "";
            files.avi_file = "";
            files.mov_file = "";

            // create appropriate output file name
            if (bJoin)
            {
                if (nConversionCount == 1)
                {
                    files.avchd_file = findUniqueOutputFilename();
                }
                else
                {
                    files.avchd_file = joinedFileName;
                }
                joinedFileName = files.avchd_file; // save it for next time round
            }
            else
            {
                files.avchd_file = findUniqueOutputFilename();
            }


            // Clears earlier extract files; this path creates no temp files of its own.
            if (!deleteFilesForStartup(files))
                return;
            // These checks form an else-if chain, so the first failed check sets ERROR and the
            // conversion is skipped without an explicit return.
            if (!Directory.Exists(tempDir))
            {
                lock (this)
                {
                    progress.status = ConvStatus.ERROR;
                    progress.details = "The temporary directory '" + tempDir + "' does not exist,\nplease change this to a valid directory in Tools | Options";
                }
            }
            else if (!Directory.Exists(outDir))
            {
                lock (this)
                {
                    progress.status = ConvStatus.ERROR;
                    progress.details = "The output directory '" + outDir + "' does not exist.\nPlease change this to a valid directory in Tools | Options";
                }
            }
            else if (!VoltaicUtils.isWriteable(outDir))
            {
                lock (this)
                {
                    progress.status = ConvStatus.ERROR;
                    progress.details = "The output directory '" + outDir + "' is read only.\nPlease change this to a valid directory in Tools | Options";
                }
            }
            else if (!VoltaicUtils.isWriteable(tempDir))
            {
                lock (this)
                {
                    progress.status = ConvStatus.ERROR;
                    progress.details = "The temporary directory '" + tempDir + "' is read only.\nPlease change this to a valid directory in Tools | Options";
                }
            }
            else
            {
                try
                {
                    lock (this)
                    {
                        processor = Processor.NATIVEAVCHD;
                        log.startStage("Native AVCHD Direct Conversion");
                        log.log(FileDetails.renderDetails(details));
                    }
                    // ############# Native Part
                    String filename = files.avchd_file;
                    // init takes the source clip and the output path; the trim and append settings
                    // follow before convert is called.
                    NativeAVCHD.init(infile, filename);
                    if (doTrim)
                    {
                        NativeAVCHD.setTrimPoints(trim);
                    }
                    // Appending is on only for the second and later clips of a join, matching the
                    // reuse of joinedFileName above.
                    NativeAVCHD.setAppending(bJoin && (nConversionCount>1));
                    try
                    {
                        NativeAVCHD.convert();
                    }
                    finally
                    {
                        // cleanup runs even if convert throws, before the catch below reports the
                        // error.
                        NativeAVCHD.cleanup();
                    }
                    lock (this)
                    {
                        if (bStopping)
                        {
                            log.endStage("User Aborted");
                            progress.status = ConvStatus.USERSTOPPED;
                            return;
                        }
                    }
                    lock (this)
                    {
                        log.endStage("Final File written to " + filename);
                        progress.status = ConvStatus.COMPLETED;
                        progress.final_filename = filename;
                    }
                }
                catch (Exception e2)
                {
                    // As on the other paths, an error after a stop request is reported as
                    // USERSTOPPED, and any other error as ERROR with bShowError cleared.
                    lock (this)
                    {
                        if (bStopping)
                        {
                            log.endStage("User Aborted");
                            progress.status = ConvStatus.USERSTOPPED;
                            return;
                        }
                        progress.status = ConvStatus.ERROR;
                        String detail = e2.Message;
                        progress.details = detail;
                        progress.bShowError = false;
                        log.endOnError(detail);
                    }
                }
            }
        }
	}
}
