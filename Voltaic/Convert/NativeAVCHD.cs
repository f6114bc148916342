using System;
using conversionDLL;

namespace Voltaic.Convert
{
    /// <summary>
    /// Static wrapper over the library's native AVCHD converter, one conversion at a time. A
    /// negative result of the conversion throws, as xport does for the splitter.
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
            if (converter.convert() < 0)
            {
                throw new Exception("Unable to perform AVCHD conversion");
            }
        }

        public static void cleanup()
        {
            converter.cleanup();
        }
    }
}
