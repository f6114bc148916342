using System;
using System.IO;
using conversionDLL;
using Voltaic.Convert;
using Voltaic.UI.Properties;
using Xunit;

namespace Voltaic.Tests
{
    /// <summary>Conversions through Converter, as the main window runs them, on clips made by ffmpeg.</summary>
    public class ConversionTests : IDisposable
    {
        private readonly string output = Path.Combine(Clips.Folder, "out-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        public ConversionTests()
        {
            Directory.CreateDirectory(output);
            Settings.Default.Reset();
            Settings.Default.tempDirectoryLocation = output;
            Settings.Default.outputDirectoryType = 2;
            Settings.Default.outputDirectoryLocation = output;
            ffmpeg.setDemoCutoffSize(0);
        }

        public void Dispose()
        {
            File.Delete("Voltaic.ini");
        }

        private ConvProgress convert(string clip, int format, TrimPoints trim = null)
        {
            Settings.Default.outputFormat = format;
            var converter = new Converter(false);
            converter.setConversion(clip, new ffmpeg().GetFileDetails(clip, 1), Path.GetFileNameWithoutExtension(clip), false, trim != null, trim);
            converter.runConvert();
            return converter.checkProgress();
        }

        [Fact]
        public void ConvertsToWmv()
        {
            ConvProgress progress = convert(Clips.Mts("wmv", 3), 0);
            Assert.True(progress.status == ConvStatus.COMPLETED, progress.details);
            Assert.Equal("wmv2", Clips.Probe(progress.final_filename, "stream=codec_name"));
            Assert.Equal("wmav2", Clips.Probe(progress.final_filename, "stream=codec_name", "a:0"));
        }
    }
}
