using System;
using System.Diagnostics;
using System.IO;

namespace Voltaic.Tests
{
    /// <summary>Short camcorder-like clips made with ffmpeg, once per run, in a folder of their own.</summary>
    static class Clips
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "voltaic-tests-" + Process.GetCurrentProcess().Id);

        static Clips()
        {
            AppDomain.CurrentDomain.DomainUnload += delegate { Directory.Delete(Folder, true); };
        }

        /// <summary>H.264 with AC-3 audio in an MPEG transport stream, as AVCHD camcorders write.</summary>
        public static string Mts(string name, int seconds)
        {
            return Make(name + ".MTS", seconds, "-c:v libx264 -preset ultrafast -g 10 -pix_fmt yuv420p -c:a ac3 -f mpegts");
        }

        /// <summary>H.264 with 16-bit PCM audio in QuickTime.</summary>
        public static string Mov(string name, int seconds)
        {
            return Make(name + ".MOV", seconds, "-c:v libx264 -preset ultrafast -g 10 -pix_fmt yuv420p -c:a pcm_s16le -f mov");
        }

        public static string Make(string file, int seconds, string options)
        {
            Directory.CreateDirectory(Folder);
            string path = Path.Combine(Folder, file);
            if (!File.Exists(path))
                Run("ffmpeg", "-v error -f lavfi -i testsrc=size=320x240:rate=25 -f lavfi -i sine=frequency=440:sample_rate=48000 -t " + seconds + " " + options + " \"" + path + "\"");
            return path;
        }

        public static string Run(string program, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new Exception(program + " " + arguments + ": " + error);
                return output;
            }
        }

        /// <summary>One entry of ffprobe's report on a file, such as format=duration or stream=codec_name.</summary>
        public static string Probe(string path, string entry, string stream = "v:0")
        {
            return Run("ffprobe", "-v error -select_streams " + stream + " -show_entries " + entry + " -of default=nw=1:nk=1 \"" + path.Replace('\\', '/') + "\"").Trim();
        }
    }
}
