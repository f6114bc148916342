using System;
using conversionDLL;

namespace Voltaic.Convert
{
    /// <summary>
    /// Keeps the ProcessingLog of one conversion and copies every entry to the library's log,
    /// which also goes to the log file while file logging is on.
    /// </summary>
    class LogManager
    {
        private ProcessingLog processingLog = new ProcessingLog();

        public void startStage(String name)
        {
            processingLog.startStage(name);
            Logger.log("Stage: " + name + "\n");
        }

        public void log(String text)
        {
            processingLog.addLine(text);
            Logger.log(text + "\n");
        }

        public void endStage(String result)
        {
            processingLog.endStage(result);
            Logger.log("End of stage: " + result + "\n");
        }

        public void endOnError(String detail)
        {
            processingLog.endStage("Error: " + detail);
            Logger.log("Error: " + detail + "\n");
        }

        public ProcessingLog getLog()
        {
            return processingLog;
        }

        /// <summary>The library's own log, since it was last cleared.</summary>
        public String getLogText()
        {
            return Logger.getLog();
        }

        public static unsafe int start_file_logging(String filename)
        {
            sbyte* buffer = stackalloc sbyte[filename.Length * 3 + 1];
            return Module1.start_file_logging(Module1.String2CharPtr(filename, buffer));
        }

        public static void end_file_logging()
        {
            Logger.endFileLogging();
        }
    }
}
