/*
 * Forwards key-down messages from the application's message loop to the preview control while the
 * main form is the foreground window. PreFilterMessage always returns false, so messages still
 * reach their usual targets.
 */
using AxSHEDPLAYER3Lib;
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Voltaic.UI;

namespace Voltaic.Util
{
    class TestMessageFilter : IMessageFilter
    {
        private AxShedPlayer3Ctl previewer;
        private mainForm form = null;

        // Tells whether the main form is the active window, used when forwarding key presses to the previewer
        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow", ExactSpelling = true, CharSet = CharSet.Auto)]
        public static extern System.IntPtr GetForegroundWindow();
        
        public TestMessageFilter(mainForm f, AxShedPlayer3Ctl p)
        {
            previewer = p;
            form = f;
        }

           public bool PreFilterMessage(ref Message m)
          {
               // 256 is the Win32 WM_KEYDOWN message; the raw wParam and lParam pass through
               // unchanged.
               if (m.Msg == 256 && this.form.Handle == TestMessageFilter.GetForegroundWindow()) {
                   this.previewer.doKeyPress((int)m.WParam, (int)m.LParam);
               }
            return false;
         }
      }
}
