/*
 * Runs whole conversions through Converter on clips made by Clips, then checks codecs, size,
 * title, duration and written files with ffprobe. Each test gets its own output folder and reset
 * settings. Settings.outputFormat picks the format, and the tests show 0 as WMV, 1 as AVI, 2 as
 * MOV, 3 as YouTube WMV and 4 as AVCHD. Most tests run runConvert on the test thread and read
 * checkProgress afterwards. Voltaic.ini and the static demo cut-off outlive a test, so Dispose
 * resets both.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using conversionDLL;
using Voltaic.Convert;
using Voltaic.UI.Properties;
using Xunit;

namespace Voltaic.Tests
{
    /// <summary>Conversions through Converter, as the main window runs them, on clips made by ffmpeg.</summary>
    public class ConversionTests : IDisposable
    {
        /// <summary>
        /// Eight hex digits of a new Guid keep each test instance's files apart inside the run's
        /// folder.
        /// </summary>
        private readonly string output = Path.Combine(Clips.Folder, "out-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        public ConversionTests()
        {
            // Settings are reset first and then pointed here, so results land where the assertions
            // look, such as output/wmv.wav and output/stop.m2ts.
            Directory.CreateDirectory(output);
            Settings.Default.Reset();
            Settings.Default.tempDirectoryLocation = output;
            Settings.Default.outputDirectoryType = 2;
            Settings.Default.outputDirectoryLocation = output;
            // The cut-off is static ffmpeg state; zero here keeps the trial test's value from
            // shortening another test's output.
            ffmpeg.setDemoCutoffSize(0);
        }

        public void Dispose()
        {
            // Two tests write Voltaic.ini to the working directory, and deleting it keeps its
            // options out of the next test.
            File.Delete("Voltaic.ini");
            ffmpeg.setDemoCutoffSize(0);
        }

        private static Converter start(Converter converter, string clip, TrimPoints trim = null, bool addTitle = false)
        {
            // The clip's file name without extension is passed on as its name, and trimming is
            // switched on only when trim points are given.
            converter.setConversion(clip, new ffmpeg().GetFileDetails(clip, 1), Path.GetFileNameWithoutExtension(clip), addTitle, trim != null, trim);
            return converter;
        }

        private static ConvProgress convert(string clip, int format, TrimPoints trim = null, bool addTitle = false)
        {
            Settings.Default.outputFormat = format;
            Converter converter = start(new Converter(false), clip, trim, addTitle);
            // runConvert returns only after the conversion has ended, so the progress read next is
            // its final state.
            converter.runConvert();
            return converter.checkProgress();
        }

        private static ConvProgress completed(ConvProgress progress, string extension)
        {
            // The failure message carries the status and details, so it shows the converter's own
            // reason.
            Assert.True(progress.status == ConvStatus.COMPLETED, progress.status + ": " + progress.details);
            Assert.EndsWith(extension, progress.final_filename);
            return progress;
        }

        private static double duration(ConvProgress progress)
        {
            // ffprobe prints seconds with a dot, hence the invariant culture.
            return double.Parse(Clips.Probe(progress.final_filename, "format=duration"), System.Globalization.CultureInfo.InvariantCulture);
        }

        [Fact]
        public void WmvGetsItsSizeTitleTimeCodeAndTheFullAudioBesideIt()
        {
            Settings.Default.extractAudio = true;
            // With outputResolution 1, the test expects 1280x720 from the 320x240 clip.
            Settings.Default.outputResolution = 1;
            Settings.Default.overlayTimecode = true;
            Settings.Default.dofRotate = true;
            // addTitle is true, and the expected title is the name that start passes on: the
            // clip's file name without extension.
            ConvProgress progress = completed(convert(Clips.Mts("wmv", 3), 0, null, true), ".wmv");
            Assert.Equal("wmv2", Clips.Probe(progress.final_filename, "stream=codec_name"));
            Assert.Equal("1280,720", Clips.Probe(progress.final_filename, "stream=width,height").Replace("\n", ","));
            Assert.Equal("wmav2", Clips.Probe(progress.final_filename, "stream=codec_name", "a:0"));
            Assert.Equal("wmv", Clips.Probe(progress.final_filename, "format_tags=title"));
            Assert.InRange(duration(progress), 2.8, 3.3);
            Assert.True(File.Exists(Path.Combine(output, "wmv.wav")));
        }

        [Fact]
        public void YouTubeIsWmvAtItsOwnResolution()
        {
            // YouTube output ignores outputResolution 0 and takes its size from youtubeResolution;
            // 2 gives 960x540.
            Settings.Default.outputResolution = 0;
            Settings.Default.youtubeResolution = 2;
            ConvProgress progress = completed(convert(Clips.Mts("youtube", 2), 3), ".wmv");
            Assert.Equal("960,540", Clips.Probe(progress.final_filename, "stream=width,height").Replace("\n", ","));
        }

        [Fact]
        public void AviIsDecodedThroughThePipeAndEncodedByFfmpeg()
        {
            // A name beyond ASCII takes more bytes than characters in the library's log.
            ConvProgress progress = completed(convert(Clips.Mts("avi Grüße aus Köln – 日本語のビデオ", 3), 1), ".avi");
            Assert.Equal("msmpeg4v2", Clips.Probe(progress.final_filename, "stream=codec_name"));
            Assert.Equal("wmav2", Clips.Probe(progress.final_filename, "stream=codec_name", "a:0"));
            Assert.InRange(duration(progress), 2.8, 3.3);
        }

        [Fact]
        public void MovWithPcmAudioBecomesMov()
        {
            ConvProgress progress = completed(convert(Clips.Mov("mov", 2), 2), ".mov");
            Assert.Equal("mpeg4", Clips.Probe(progress.final_filename, "stream=codec_name"));
            // The source's 16-bit PCM audio comes out as 32-bit PCM.
            Assert.Equal("pcm_s32le", Clips.Probe(progress.final_filename, "stream=codec_name", "a:0"));
        }

        [Fact]
        public void AvchdIsH264WithAc3InATransportStream()
        {
            ConvProgress progress = completed(convert(Clips.Mts("avchd", 3), 4), ".m2ts");
            Assert.StartsWith("h264", Clips.Probe(progress.final_filename, "stream=codec_name"));
            Assert.StartsWith("ac3", Clips.Probe(progress.final_filename, "stream=codec_name", "a:0"));
            Assert.Equal("mpegts", Clips.Probe(progress.final_filename, "format=format_name"));
            Assert.InRange(duration(progress), 2.8, 3.4);
        }

        [Fact]
        public void VoltaicIniRunsFfmpegAloneWithItsBitRate()
        {
            // The file is written before the Converter is made. ffmpegOnly leaves a single stage,
            // and the log records the bit rate taken from the file.
            File.WriteAllText("Voltaic.ini", "[Voltaic]\r\nffmpegOnly=true\r\nbit_rate=300k\r\n");
            Settings.Default.outputFormat = 1;
            Converter converter = start(new Converter(false), Clips.Mts("ffmpegonly", 2));
            converter.runConvert();
            ConvProgress progress = completed(converter.checkProgress(), ".avi");
            Assert.Equal(1, progress.nstages);
            Assert.Contains("bit rate = 300k", converter.getLog().getText());
            Assert.Contains("FFMPEG", converter.getLog().getText());
            // The rate and size given before the input are the output's; at 1440x1080 msmpeg4v2 stops
            // at its coarsest quantiser, near 1.3 Mbit/s for 300k where the 24000k default gives 3.2.
            Assert.Equal("1440,1080", Clips.Probe(progress.final_filename, "stream=width,height").Replace("\n", ","));
            Assert.InRange(int.Parse(Clips.Probe(progress.final_filename, "stream=bit_rate")), 100000, 2000000);
            Assert.Equal("wmav2", Clips.Probe(progress.final_filename, "stream=codec_name", "a:0"));
        }

        [Fact]
        public void JoinAppendsEveryClipToOneOutput()
        {
            Settings.Default.outputFormat = 0;
            Settings.Default.joinMovies = true;
            // One Converter made with true takes both clips. The second run must reuse the first
            // run's file name, and endFullConversion ends the joint file; 2 s plus 3 s gives about
            // 5 s.
            Converter converter = new Converter(true);
            start(converter, Clips.Mts("first", 2)).runConvert();
            string joined = completed(converter.checkProgress(), ".wmv").final_filename;
            start(converter, Clips.Mts("second", 3)).runConvert();
            converter.endFullConversion();
            ConvProgress progress = completed(converter.checkProgress(), ".wmv");
            Assert.Equal(joined, progress.final_filename);
            Assert.InRange(duration(progress), 4.7, 5.4);
            // Only one .wmv exists, so no separate file was written for the second clip.
            Assert.Single(Directory.GetFiles(output, "*.wmv"));
        }

        [Theory]
        [InlineData(0, ".wmv")]
        [InlineData(4, ".m2ts")]
        public void TrimKeepsOnlyThatPartWhereverTheKeyFramesAre(int format, string extension)
        {
            TrimPoints trim = new TrimPoints();
            // This keeps 2000 to 5000 ms, which is 3 s.
            trim.startMs = 2000;
            trim.endMs = 5000;
            // The clip is made without -g, unlike Clips.Mts, so its key frames lie far apart and
            // the trim must not snap to one. Both theory cases share this file, because Make
            // reuses an existing path.
            string clip = Clips.Make("sparse.MTS", 14, "-c:v libx264 -preset ultrafast -pix_fmt yuv420p -c:a ac3 -f mpegts");
            ConvProgress progress = completed(convert(clip, format, trim), extension);
            Assert.InRange(duration(progress), 2.8, 3.3);
            // testsrc draws the time: the first frame is the clip's frame at 2 s, not the next key frame's.
            string psnr = Clips.Run("ffmpeg", "-v error -i \"" + progress.final_filename.Replace('\\', '/') + "\" -i \"" + clip +
                "\" -filter_complex \"[0:v]setpts=PTS-STARTPTS[b];[1:v]select=eq(n\\,50),setpts=PTS-STARTPTS[a];[b][a]psnr=stats_file=-\" -frames:v 1 -f null -");
            // Both inputs restart their timestamps at zero. Frame 50 of the source is 2 s at 25
            // fps, and the escaped comma keeps eq(n,50) one argument. An average PSNR over 35 dB
            // means the output's first frame matches that source frame.
            Assert.True(double.Parse(Regex.Match(psnr, "psnr_avg:([0-9.]+)").Groups[1].Value, CultureInfo.InvariantCulture) > 35, psnr);
        }

        [Fact]
        public void TheTrialCutOffEndsTheOutputAtTenSeconds()
        {
            // The test expects 10000 to end the output near 10 s; without it, the 12 s clip would
            // run past that.
            ffmpeg.setDemoCutoffSize(10000);
            Assert.InRange(duration(completed(convert(Clips.Mts("long", 12), 4), ".m2ts")), 9.5, 10.3);
        }

        [Fact]
        public void StopEndsARunningAvchdEncodeAsStopped()
        {
            Settings.Default.outputFormat = 4;
            Converter converter = start(new Converter(false), Clips.Make("stop.MTS", 90, "-c:v libx264 -preset ultrafast -pix_fmt yuv420p -c:a ac3 -f mpegts"));
            // A 90 s clip on a worker thread keeps the encode running, so the test thread can poll
            // checkProgress and call stop.
            Thread worker = new Thread(converter.runConvert);
            worker.Start();
            ConvProgress progress;
            do
            {
                Thread.Sleep(200);
                progress = converter.checkProgress();
            } while (worker.IsAlive && !(progress.percentage > 0));
            Assert.Equal(ConvStatus.INPROGRESS, progress.status);
            converter.stop();
            // After stop, runConvert must return within 3 s, report USERSTOPPED and leave no
            // ffmpeg process running.
            Assert.True(worker.Join(3000));
            Assert.Equal(ConvStatus.USERSTOPPED, converter.checkProgress().status);
            Assert.Empty(Process.GetProcessesByName("ffmpeg"));
            Assert.InRange(double.Parse(Clips.Probe(Path.Combine(output, "stop.m2ts"), "format=duration"), System.Globalization.CultureInfo.InvariantCulture), 0, 80);
        }

        [Fact]
        public void AMissingTempFolderGivesItsMessage()
        {
            // This subfolder is never created, and the error message must quote its path.
            Settings.Default.tempDirectoryLocation = Path.Combine(output, "missing");
            ConvProgress progress = convert(Clips.Mts("notemp", 1), 1);
            Assert.Equal(ConvStatus.ERROR, progress.status);
            Assert.StartsWith("The temporary directory '" + Settings.Default.tempDirectoryLocation + "' does not exist", progress.details);
        }

        [Fact]
        public void TheDecoderReadsItsPercentageInAnyCultureAndReportsItsFailure()
        {
            string mpv = Clips.Make("decode.mpv", 2, "-an -c:v libx264 -preset ultrafast -pix_fmt yuv420p -f h264");
            string yuv = Path.Combine(output, "decode.yuv");
            CultureInfo culture = CultureInfo.DefaultThreadCurrentCulture;
            try
            {
                // de-DE writes decimals with a comma, yet the decoder's percentage must still read
                // as 100. The default culture applies process-wide, so finally restores it.
                CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
                decode.decodeMPV(mpv, yuv, false);
                Assert.Equal(100.0, ffmpeg.getPercentage());
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = culture;
            }
            Assert.Equal("Error decoding MPV File", Assert.Throws<Exception>(() => decode.decodeMPV(Path.Combine(output, "missing.mpv"), yuv, false)).Message);
        }

        [Fact]
        public void AFailedEncodeIsAnErrorNotACompletion()
        {
            // An encoder name that ffmpeg doesn't know makes the encode fail, and that must report
            // ERROR.
            File.WriteAllText("Voltaic.ini", "[Voltaic]\r\nvcodec=nosuchcodec\r\n");
            Assert.Equal(ConvStatus.ERROR, convert(Clips.Mts("badcodec", 1), 1).status);
            // The file is removed at once so the second half runs with the usual options.
            File.Delete("Voltaic.ini");

            Settings.Default.outputFormat = 4;
            string clip = Clips.Mts("gone", 1);
            Converter converter = start(new Converter(false), clip);
            // The clip is deleted after setConversion has read its details, so only the run itself
            // meets the missing file.
            File.Delete(clip);
            converter.runConvert();
            Assert.Equal(ConvStatus.ERROR, converter.checkProgress().status);
        }

        [Fact]
        public void AnUnknownAudioFormatIsRefused()
        {
            // AAC audio takes the place of AC-3 here, and the conversion refuses it with this
            // message.
            string clip = Clips.Make("aac.MTS", 1, "-c:v libx264 -preset ultrafast -pix_fmt yuv420p -c:a aac -f mpegts");
            ConvProgress progress = convert(clip, 0);
            Assert.Equal(ConvStatus.ERROR, progress.status);
            Assert.Equal("Unable to process the audio format in the video file", progress.details);
        }
    }
}
