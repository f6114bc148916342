/*
 * Splits an MTS input, optionally trimmed, into separate video and audio output files through the
 * native conversionDLL decoder, and turns a negative native result into an exception.
 */
namespace Voltaic.Convert
{
    using System;

    internal class xport
    {
        private static int split_mts(string infile, int nSeqSize, string video_outfile, string audio_outfile)
        {
            return conversionDLL.Decoder.splitMTS(infile, nSeqSize, video_outfile, audio_outfile);
        }

        public static void splitMTSFile(string infile, int nSeqSize, string video_outfile, string audio_outfile)
        {
            // Only a negative return counts as failure; zero and positive results are accepted
            // without a message.
            if (split_mts(infile, nSeqSize, video_outfile, audio_outfile) < 0)
            {
                throw new Exception("Unable to perform mts file split");
            }
        }

        public static void splitMTSWithTrim(string infile, int nSeqSize, string video_outfile, string audio_outfile, conversionDLL.TrimPoints trim)
        {
            if (conversionDLL.Decoder.splitMTSWithTrim(infile, nSeqSize, video_outfile, audio_outfile, trim) < 0)
            {
                throw new Exception("Unable to perform mts file split");
            }
        }
    }
}
