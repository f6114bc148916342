/*
 * Gathers settings shared across the application: default folders, demo limits, list view column
 * indexes, codes for output formats, resolutions, deinterlacing and audio formats, and progress
 * labels. It also has helpers that build site URLs carrying the registration's affiliate id and
 * that move a service URL onto a fixed host. getSystemInfo builds a text report from registration,
 * build, OS, culture and processor details, and it calls getProcessors to query WMI for the
 * processor list. The demo switches are static fields rather than constants, so they can be
 * changed while the program runs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Management;
using System.Threading;

namespace Voltaic.Util
{
    public class VoltaicConstants
    {
        public static string VoltaicStoreURL
        {
            get
            {
                // Rebuilt on every read from the resource URL, the "?affiliate_id=" query and the
                // registration singleton's current affiliate id, so a changed id shows up on the
                // next read.
                return Voltaic.UI.Properties.Resources.VoltaicStoreURL +
                      "?affiliate_id=" + Registration.getInstance().affiliateId();
            }
        }

        public static string VoltaicSiteName
        {
            get
            {
                return Voltaic.UI.Properties.Resources.VoltaicWebsiteName;
            }
        }

        public static string VoltaicSiteURL
        {
            get
            {
                return Voltaic.UI.Properties.Resources.VoltaicWebsiteURL +
                       "?affiliate_id=" + Registration.getInstance().affiliateId();
            }
        }

        public const string DEFAULT_TEMP_DIR = "c:\\windows\\temp";
        public const string DEFAULT_OUTPUT_DIR = "c:\\windows\\temp";

        // For demo
        public const int EXPIRY_DAYS = 30;
        /// <summary>
        /// 50 * 1024 * 1024 = 52,428,800 bytes, which fits in an int. DEMO_FILE_SIZE_IN_MB states
        /// the same limit in megabytes, so the two must be changed together.
        /// </summary>
        public const int DEMO_FILE_SIZE = 50 * 1024 * 1024;     // 50 MBs
        public const int DEMO_FILE_SIZE_IN_MB = 50;     // 50 MBs
        public const int DEMO_FILE_NUM_CONVERSIONS = 20; 

        /// <summary>
        /// Unlike the constants around them, these flags are static and not const, so they can be
        /// changed at run time.
        /// </summary>
        public static bool DEMO_CHECK_FILESIZE = false;
        public static bool DEMO_USE_CUTOFF = true;
        public static bool DEMO_CHECK_EXPIRY = false;
        /// <summary>
        /// Listed in upper case with the leading dot.
        /// </summary>
        public static string[] VALID_VIDEO_EXTENSION = { ".MTS", ".M2TS", ".MOV" };
        public static string[] VALID_OTHER_EXTENSION = { ".akey"};

        public const bool ALLOW_MOV_FILES = true;

        public static bool ALLOW_SEQUENCES = false;


        // List view columns
        public const int COL_CONVERTCHECK = 0;
        /// <summary>
        /// Column indexes run from 0 to 4 in display order, so a column added or moved needs these
        /// values shifted to match.
        /// </summary>
        public const int COL_FILENAME = 1;
        public const int COL_DURATION = 2;
        public const int COL_TRIMMED = 3;
        public const int COL_PROGRESS = 4;

        // Output formats
        public const int OUTPUT_FORMAT_WMV = 0;
        public const int OUTPUT_FORMAT_AVI = 1;
        public const int OUTPUT_FORMAT_MOV = 2;
        public const int OUTPUT_FORMAT_YOUTUBE = 3;
        public const int OUTPUT_FORMAT_AVCHD = 4;

        /// <summary>
        /// The first five members take the OUTPUT_FORMAT_ values 0 to 4. VOB and MPEG2 have no
        /// matching constant and follow as 5 and 6.
        /// </summary>
        public enum OutputFormat { WMV = OUTPUT_FORMAT_WMV, AVI = OUTPUT_FORMAT_AVI, MOV = OUTPUT_FORMAT_MOV, YOUTUBE = OUTPUT_FORMAT_YOUTUBE, AVCHD = OUTPUT_FORMAT_AVCHD, VOB, MPEG2 };

        // Output resolution
        public const int OUTPUT_RESOLUTION_SAME = 0;
        public const int OUTPUT_RESOLUTION_720 = 1;
        public const int OUTPUT_RESOLUTION_540 = 2;
        public const int OUTPUT_RESOLUTION_1080 = 3;

        public enum OutputDirectoryType { SAME_AS_SOURCE, PROMPT_USER, SPECIFIC_DIRECTORY };

        public const int DEFAULT_AFFILIATE_ID = 1;

        public const int DEINTERLACING_TYPE_NONE = 0;
        public const int DEINTERLACING_TYPE_FAST = 1;
        public const int DEINTERLACING_TYPE_MOTIONDETECTION = 2;

        public const int DEMO_CUTOFF_SIZE_MS = 10000;       // 10000 ms = 10 seconds; cutoff duration.

        // Titles
        public const string SEQUENCE = "Sequence";

        // Progress indicators
        public const string NOT_STARTED = "Not Started";
        public const string PREPARING = "Preparing";
        public const string CONVERTING = "Converting";
        public const string COMPLETED = "Completed";
        public const string QUEUED = "Queued";

        public const string SUPPORT_EMAIL = "voltaicpc@daldebex.example";
        public const string OFFLINE_SUPPORT_EMAIL = "offline@daldebex.example";

        public const int AUDIO_FORMAT_UNKNOWN = 0;
        public const int AUDIO_FORMAT_AC3 = 1;
        public const int AUDIO_FORMAT_WAV = 2;
        public const int AUDIO_FORMAT_LPCM = 3;
        public const int AUDIO_FORMAT_ADPCM = 4;

        public static string fixServiceUrl(string url)
        {
            string finalUrl = "http://daldebex.example";

            int indexForSplit = url.IndexOf("/", 9);

            url = finalUrl + url.Substring(indexForSplit);
            return url;
        }

        /// <summary>
        /// Gives one entry per processor, each ending in a comma, for example "Desc
        /// (2400Mhz:64bit),". If the query or a property read throws, the exception message is
        /// appended after any entries already built, so callers always get a string. The finally
        /// block disposes the collection and the searcher on both paths.
        /// </summary>
        private static string getProcessors()
        {
            ManagementObjectSearcher searcher = null;
            ManagementObjectCollection queryCollection = null;
            string procs = "";
            try
            {
                searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Processor");
                queryCollection = searcher.Get();
                foreach (ManagementObject mo in queryCollection)
                {
                    procs = procs + mo["Description"] + " (" + mo["CurrentClockSpeed"] +
                            "Mhz:" + mo["AddressWidth"] + "bit)," ;
                }
            }
            catch (Exception ex)
            {
                procs = procs + "Exception: "  + ex.Message;
            }
            finally
            {
                if (queryCollection != null)
                    queryCollection.Dispose();
                if (searcher != null)
                    searcher.Dispose();
            }
            return procs;
        }
        public static string getSystemInfo()
        {
            StringBuilder systemInfo = new StringBuilder();
            systemInfo.Append("=========================== System Details ========================\n");

            Registration registration = Registration.getInstance();
            // Unregistered copies get a fixed marker line instead of the customer's name and
            // email.
            if (registration.isRegistered())
                systemInfo.Append("Registered To: " + registration.Customer.FullName +
                        " (" + registration.Customer.EmailAddress + ")" + "\n");
            else
                systemInfo.Append("** Unregistered Version **" + "\n");

            Version version = BuildInfo.getVersionInfo();

            systemInfo.Append("Product: " + BuildInfo.getProductName() + "\n");
            // MajorRevision and MinorRevision are the high and low 16 bits of Revision, so a
            // Revision of 65539 (1 * 65536 + 3) prints as "(Rev 1.3)".
            systemInfo.Append("Version: " + version.Major + "." + version.Minor +
                               " (Rev " + version.MajorRevision + "." + version.MinorRevision + ")" + "\n");
            systemInfo.Append("OS: " + Environment.OSVersion.ToString() + "\n");

            string processorInfo = getProcessors();
            systemInfo.Append("Processors: " + processorInfo + "\n");

            systemInfo.Append("Culture <" + Thread.CurrentThread.CurrentCulture + "> UI Culture <" +
                Thread.CurrentThread.CurrentUICulture + ">\n");

            return systemInfo.ToString();
        }

        /// <summary>
        /// All members are static or const, so an instance carries no state.
        /// </summary>
        public VoltaicConstants()
        {
        }
    }
}
