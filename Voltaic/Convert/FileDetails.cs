/*
 * Formats a clip's details as text for the log and the info box. renderDuration turns milliseconds
 * into hours, minutes and seconds. renderDetails builds one line per fact and one line per stream,
 * and leaves out any value the clip does not record.
 */
using System;
using System.Text;
using conversionDLL;
using Decoder = conversionDLL.Decoder;
using Voltaic.Util;

namespace Voltaic.Convert
{
    class FileDetails
    {
        /// <summary>Milliseconds as h:mm:ss.</summary>
        public static String renderDuration(int ms)
        {
            // Integer division drops any part of a second. For 3725000 ms, seconds is 3725, which
            // gives hours 1, minutes 3725/60 = 62 % 60 = 2, and seconds 5. Hours are not wrapped,
            // so 90000 s gives 25 hours.
            int seconds = ms / 1000;
            return (seconds / 3600) + ":" + VoltaicUtils.TwoDigits((seconds / 60) % 60) + ":" + VoltaicUtils.TwoDigits(seconds % 60);
        }

        /// <summary>
        /// The details of a clip as the log and the info box show them: name, size, duration,
        /// each stream, and the camera and date where the clip records them.
        /// </summary>
        public static String renderDetails(FormatDetails details)
        {
            StringBuilder text = new StringBuilder();
            text.Append("File: " + details.name + "\n");
            text.Append("Size: " + VoltaicUtils.toFileSize(details.file_size) + "\n");
            text.Append("Duration: " + renderDuration(details.duration) + "\n");
            // Streams are numbered from 0, in the order held in codecs, up to nCodecs.
            for (int i = 0; i < details.nCodecs; i++)
            {
                CodecDetails codec = details.codecs[i];
                text.Append("Stream " + i + ": " + codec.codec_type_name + " " + VoltaicUtils.extractCodeType(codec.codec_id_name));
                if ("Video".Equals(codec.codec_type_name))
                {
                    // fps1000 holds the rate times 1000, so 29970 gives 29.97.
                    double fps = codec.fps1000 / 1000.0;
                    text.Append(", " + codec.width + "x" + codec.height + ", " + VoltaicUtils.convertFrameRate(fps) + " fps");
                }
                // The bit rate line appears only when the rate is positive. Division by 1000
                // truncates, so 128999 shows as 128 kb/s.
                if (codec.bit_rate > 0)
                    text.Append(", " + (codec.bit_rate / 1000) + " kb/s");
                text.Append("\n");
            }
            // A maker code of 0 is taken to mean no camera is recorded, so the line is omitted.
            if (details.makerCode != 0)
                text.Append("Camera: " + Decoder.getMakerName(details.makerCode) + " " + Decoder.getModelName(details.makerCode, details.modelCode) + "\n");
            // A datetime of 0 is likewise taken as absent.
            if (details.datetime != 0)
                text.Append("Recorded: " + Decoder.getDateTimeLongString(details.datetime) + "\n");
            return text.ToString();
        }
    }
}
