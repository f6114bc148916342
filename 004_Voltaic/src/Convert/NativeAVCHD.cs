using System;
using conversionDLL;

namespace Voltaic.Convert
{
    /// <summary>
    /// Static wrapper over the library's native AVCHD converter, one conversion at a time.
    /// </summary>
    class NativeAVCHD
    {
        static conversionDLL.NativeAVCHD converter = new conversionDLL.NativeAVCHD();

        public static void init(String infile, String outfile)
        {
            converter.init(infile, outfile);
        }

        public static void setTrimPoints(TrimPoints trim)
        {
            converter.setTrimPoints(trim);
        }

        public static void setAppending(bool bAppending)
        {
            converter.setAppending(bAppending);
        }

        public static void convert()
        {
            converter.convert();
        }

        public static void cleanup()
        {
            converter.cleanup();
        }
    }
}
