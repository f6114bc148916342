using System;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Threading;
using conversionDLL;

// Module that calls the VoltaicDecoder application

namespace Voltaic.Convert
{
    /// <summary>
    /// Runs the external decoder as a child process and feeds its progress lines to the shared
    /// percentage. Only one decode can be tracked at a time, since the process handle is static.
    /// </summary>
    class decode
    {
        static Process currentProcess;

        public static void decodeMPV(string infile, string outfile, bool bDelayRun)
        {
            if (ldecode(infile, outfile, bDelayRun) < 0)
            {
                throw new Exception("Error decoding MPV File");
            }

            return;
        }

        /// <summary>
        /// Errors from Kill are swallowed, as in ffmpeg.doabort, because the decoder may have
        /// exited, or its handle been cleared, since the check.
        /// </summary>
        public static void doabort()
        {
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
        /// Returns 0 once the process is started and the monitor thread is running, or -1 when the
        /// decoder has already failed by then. The decode itself has not finished at that point,
        /// because the monitor thread keeps reading output after this method returns.
        /// </summary>
        static int ldecode(string infile, string outfile, bool bDelayRun)
        {
            // Spawn VoltaicDecoder.exe

            String programName = "lib/VoltaicDecoder.exe";
            // Paths are wrapped in double quotes so that names containing spaces reach the decoder
            // as a single argument each.
            String arguments = "-i \"" + infile + "\" -o \"" + outfile + "\"";

            Logger.log("Decoder " + arguments + "\n");

            ProcessStartInfo pdecoderStart = new ProcessStartInfo(programName, arguments);
            
            pdecoderStart.CreateNoWindow = true;
            // Redirecting standard output requires UseShellExecute to be false. Without it, Start
            // throws.
            pdecoderStart.UseShellExecute = false;
            pdecoderStart.RedirectStandardOutput = true;
            pdecoderStart.RedirectStandardInput = true;

            Logger.log("ldecode: Starting Process\n");
            Process pdecoder = Process.Start(pdecoderStart);
            currentProcess = pdecoder;
            Logger.log("ldecode: Started Process\n");

            Thread monitorThread = new Thread(monitorDecoder);
            monitorThread.Start();

            // The fixed five second wait gives the decoder time to begin writing output before the
            // caller moves on.
            System.Threading.Thread.Sleep(5000);

            if (pdecoder.HasExited && pdecoder.ExitCode != 0)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Lines of the form "Percentage = 42.5" go to the progress display, and every other line
        /// goes to the log. After the process exits, the handle is cleared so that doabort does
        /// nothing.
        /// </summary>
        public static void monitorDecoder()
        {
            StreamReader sOut = currentProcess.StandardOutput;
            String info = "";

            // The output is read at least once, so that a decoder that has already exited still
            // has its lines read.
            do
            {
                while (!sOut.EndOfStream)
                {
                    info = sOut.ReadLine() + "\n";
                    if (info.StartsWith("Percentage ="))
                    {
                        // Index 13 skips "Percentage =" and the space after it. For "Percentage =
                        // 42.5" the parsed value is 42.5 in any culture, as the decoder writes a
                        // point; a malformed number throws on this thread.
                        double percent = System.Convert.ToDouble(info.Substring(13), System.Globalization.CultureInfo.InvariantCulture);
                        ffmpeg.setPercentage(percent);
                    }
                    else
                    {
                        Logger.log(info);
                    }
                }
            } while (!currentProcess.HasExited);

            Logger.log("ldecode: Finished Process\n");
            currentProcess = null;

            return;
        }
    }
}
