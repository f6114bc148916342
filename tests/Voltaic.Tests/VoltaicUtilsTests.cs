/*
 * Table-driven checks of the static helpers in VoltaicUtils: two-digit formatting, binary file
 * size units, name and folder extraction from paths, frame rate text that keeps a point in any
 * culture, and exact matching of a path against a grid's file column.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Voltaic.Util;
using Xunit;

namespace Voltaic.Tests
{
    public class VoltaicUtilsTests
    {
        /// <summary>
        /// 7 is padded to "07", while 123 gives "03" and -5 gives "00", so values outside 0 to 99
        /// never come back unchanged.
        /// </summary>
        [Theory]
        [InlineData(7, "07")]
        [InlineData(42, "42")]
        [InlineData(123, "03")]
        [InlineData(-5, "00")]
        public void TwoDigitsKeepsTwoDigitsAndZeroesTheRest(int value, string expected)
        {
            Assert.Equal(expected, VoltaicUtils.TwoDigits(value));
        }

        /// <summary>
        /// Units step by 1024: 1572864 is 1.5 × 1048576, 5368709120 is 5 × 2^30 and 2199023255552
        /// is 2 × 2^40; the kilobyte unit is written in lower case.
        /// </summary>
        [Theory]
        [InlineData(2048L, "2kb")]
        [InlineData(1572864L, "1.5MB")]
        [InlineData(5368709120L, "5GB")]
        [InlineData(2199023255552L, "2TB")]
        public void ToFileSizeUsesBinaryUnits(long bytes, string expected)
        {
            Assert.Equal(expected, VoltaicUtils.toFileSize(bytes));
        }

        /// <summary>
        /// Only the last dot splits off the extension, and both slash kinds end the folder part.
        /// </summary>
        [Theory]
        [InlineData("c:\\movies\\clip.MTS", "clip")]
        [InlineData("/home/me/a.mts", "a")]
        [InlineData("holiday.2008.M2TS", "holiday.2008")]
        public void ExtractFilenameDropsFolderAndExtension(string path, string expected)
        {
            Assert.Equal(expected, VoltaicUtils.extractFilename(path));
        }

        [Theory]
        [InlineData("c:\\movies\\.mts")]
        [InlineData("/movies/noextension")]
        public void ExtractFilenameRefusesNamelessOrExtensionlessNames(string path)
        {
            // Assert.Throws needs the exact type Exception, so a subclass such as
            // ArgumentException would fail here.
            Assert.Equal("Invalid File", Assert.Throws<Exception>(() => VoltaicUtils.extractFilename(path)).Message);
        }

        [Theory]
        [InlineData("c:\\movies/sub\\clip.MTS", "c:\\movies/sub")]
        [InlineData("/home/me/clip.MTS", "/home/me")]
        [InlineData("clip.MTS", "clip.MTS")]
        public void ExtractDirectoryPrefersTheLastBackslash(string path, string expected)
        {
            // A name with no separator comes back whole, and a path with only forward slashes is
            // cut at the last one.
            Assert.Equal(expected, VoltaicUtils.extractDirectory(path));
        }

        [Fact]
        public void ConvertFrameRateWritesAPointInAnyCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // de-DE writes a comma as its decimal separator, so "29,97" would mean the current
                // culture leaked into the result.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                Assert.Equal("29.97", VoltaicUtils.convertFrameRate(29.97));
            }
            finally
            {
                // Restoring the saved culture keeps de-DE from leaking into later tests on this
                // thread.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void FileExistsComparesTheFileColumnExactly()
        {
            using (DataGridView list = new DataGridView())
            {
                list.Columns.Add("convert", "Convert");
                list.Columns.Add("file", "File");
                list.Rows.Add(true, "/movies/clip.MTS");
                // A row with a null file cell must be passed over without matching, even when the
                // searched path is null.
                list.Rows.Add(true, null);
                Assert.True(VoltaicUtils.fileExists("/movies/clip.MTS", list));
                // Differing only in case gives false, so the comparison is case-sensitive.
                Assert.False(VoltaicUtils.fileExists("/movies/CLIP.MTS", list));
                Assert.False(VoltaicUtils.fileExists(null, list));
            }
        }
    }
}
