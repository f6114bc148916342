/*
 * Checks what ffmpeg reads from clips that Clips makes (streams, size and duration), the
 * thumbnails it writes, and the error it raises for a file that isn't a movie.
 */
using System;
using System.IO;
using Voltaic.Convert;
using Xunit;

namespace Voltaic.Tests
{
    public class ClipDetailsTests
    {
        [Fact]
        public void GetFileDetailsReadsStreamsSizeAndDuration()
        {
            string clip = Clips.Mts("details", 3);
            var details = new ffmpeg().GetFileDetails(clip, 1);
            // Clips.Mts writes one H.264 video stream and one AC-3 audio stream, so there are two
            // codecs with the video first.
            Assert.Equal(2, details.nCodecs);
            Assert.Equal("Video", details.codecs[0].codec_type_name);
            Assert.Equal(320, details.codecs[0].width);
            // fps1000 is the frame rate times 1000, so the 25 fps clips give 25000.
            Assert.Equal(25000, details.codecs[0].fps1000);
            Assert.Equal("AC3", details.codecs[1].codec_id_name);
            Assert.Equal(new FileInfo(clip).Length, details.file_size);
            // Duration is in milliseconds, so a 3 s clip lands near 3000.
            Assert.InRange(details.duration, 2900, 3200);
        }

        [Fact]
        public void CreateThumbnailFileWritesAPictureOfTheClip()
        {
            string thumbnail = Path.Combine(Clips.Folder, "thumbnail.png");
            Assert.True(new ffmpeg().CreateThumbnailFile(Clips.Mts("details", 3), thumbnail, 160, 90));
            Assert.Equal("png,160,90", Clips.Probe(thumbnail, "stream=codec_name,width,height").Replace("\n", ","));
            // A path that doesn't exist gives false rather than an exception.
            Assert.False(new ffmpeg().CreateThumbnailFile(Path.Combine(Clips.Folder, "missing.MTS"), thumbnail, 160, 90));
        }

        [Fact]
        public void GetFileDetailsReportsWhyAFileIsNotAClip()
        {
            string text = Path.Combine(Clips.Folder, "notes.MTS");
            Directory.CreateDirectory(Clips.Folder);
            File.WriteAllText(text, "not a movie");
            Exception error = Assert.Throws<Exception>(() => new ffmpeg().GetFileDetails(text, 1));
            Assert.StartsWith("Error Details:", error.Message);
            Assert.Contains("Invalid data", error.Message);
        }
    }
}
