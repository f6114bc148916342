/*
 * Wraps one conversion-library muxer per encoder object and passes every call straight through to
 * it. The setters hand their values to that muxer unchanged. initFullConversion and
 * endFullConversion forward to the muxer's matching calls. convert2ASF runs the conversion and
 * turns the muxer's integer result into a bool. setProcessPath is the only member that uses the
 * library's static entry point instead of the instance.
 */
using System;
using System.Text;
using conversionDLL;
using System.Windows.Forms;

namespace Voltaic.Convert
{
    class ASFEncoder
    {
        /// <summary>
        /// Created with the encoder and never replaced, so every instance method works on this same
        /// object, and settings given through one encoder reach only its own muxer.
        /// </summary>
        ASFMuxer muxer = new ASFMuxer();

        /// <summary>
        /// Nothing is checked here; the method returns true unconditionally.
        /// </summary>
        public static bool checkExternals()
        {
            return true;
        }

        public void initFullConversion()
        {
            muxer.InitFullConversion();
        }

        public void endFullConversion()
        {
            muxer.EndFullConvert();
        }


        /***********************************************************
     *                     Convert to Windows Media
     ***********************************************************/

        public bool convert2ASF(string yuv_file, string wav_file, IntPtr info, string out_file)
        {
            bool bSuccess;

            // A result of 0 becomes true and any other value, such as -1 or 5, becomes false, so
            // callers lose the specific code the muxer returned.
            int result = muxer.Convert(yuv_file, wav_file, info, out_file);
            if (result == 0)
                bSuccess = true;
            else
                bSuccess = false;

            return bSuccess;
        }

        public void setDeinterlaceType(int nType)
        {
            muxer.SetDeinterlaceType(nType);

            return;
        }

        public void setTopFrameFirst(bool b)
        {
            muxer.SetTopFrameFirst(b);

            return;
        }


        public void setDisplaySize(int width, int height)
        {
            muxer.SetDisplaySize(width, height);

            return;
        }

        public void setQuality(int complexity, int qp, int maxKeyFrameDist, int numBFrames)
        {
            muxer.SetQuality(complexity, qp, maxKeyFrameDist, numBFrames);

            return;
        }

        public void setVideoType(int videoType)
        {
            muxer.SetVideoType(videoType);

            return;
        }

        /// <summary>
        /// Static because it calls the library's static SetProcessPath, and it returns that call's
        /// integer unchanged rather than mapping it to a bool.
        /// </summary>
        public static int setProcessPath(string path, int port, bool bStart)
        {
            return conversionDLL.ASFMuxer.SetProcessPath(path, port, bStart);
        }

        public void setPulldown(bool bPulldown)
        {
            muxer.SetPulldown(bPulldown);
        }

        public void setDOFAdjustment(bool bAdjustment)
        {
            muxer.SetDOFAdjustment(bAdjustment);
        }

        public void setTitle(string title)
        {
            muxer.SetTitle(title);

            return;
        }

        public void setTrimPoints(TrimPoints trim)
        {
            muxer.SetTrimDetails(trim);

            return;
        }

        public void setShowTimeCode(bool bShow, Int32 maker, Int32 model, Int64 datetime, string setup_file)
        {
            muxer.SetShowTimeCode(bShow, maker, model, datetime, setup_file);

            return;
        }

        public void setAppending(bool bAppending)
        {
            muxer.SetAppending(bAppending);

            return;
        }
    }
}
