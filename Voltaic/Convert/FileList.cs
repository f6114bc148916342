/*
 * Plain container for the paths of one conversion's source, intermediate and output files, plus
 * two integer audio format codes. It has no behaviour of its own.
 */
using System;

namespace Voltaic.Convert
{
    /// <summary>
    /// The source, temporary and output files of one conversion.
    /// </summary>
    struct FileList
    {
        public String infile;
        public String mpv_file;
        public String audio_orig_file;
        public int audio_orig_format;
        public String yuv_file;
        public String wav_file;
        public int audio_input_format;
        public String wav_file_out;
        public String wmv_file;
        public String audio_input_file;
        public String audio_full_extract;
        public String avi_file;
        public String mov_file;
        public String avchd_file;
    }
}
