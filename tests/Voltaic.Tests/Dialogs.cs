using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Voltaic.Tests
{
    /// <summary>
    /// Answers, in order, the modal dialogs that a handler opens, from a timer on the test's own
    /// thread, and keeps what each showed. A dialog with no answer left is closed; windows already
    /// open are left alone.
    /// </summary>
    sealed class Dialogs : IDisposable
    {
        private readonly Queue<Action<Form>> answers;
        private readonly List<Form> seen = new List<Form>();
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        public readonly List<string> Shown = new List<string>();

        public Dialogs(params Action<Form>[] answers)
        {
            this.answers = new Queue<Action<Form>>(answers);
            foreach (Form form in Application.OpenForms)
                seen.Add(form);
            timer.Interval = 200;
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (!form.Modal || !form.Visible || seen.Contains(form))
                        continue;
                    seen.Add(form);
                    Shown.Add(describe(form));
                    if (this.answers.Count > 0)
                        this.answers.Dequeue()(form);
                    else
                        form.Close();
                    return;
                }
            };
            timer.Start();
        }

        /// <summary>The dialog's type and, for a message box, its text, else its title.</summary>
        private static string describe(Form form)
        {
            FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            return form.GetType().Name + ": " + (text != null ? text.GetValue(form) : form.Text);
        }

        public static Action<Form> Click(string button)
        {
            return form => ((Button)form.Controls.Find(button, true)[0]).PerformClick();
        }

        /// <summary>Lets the window's timers and the worker threads run until done holds.</summary>
        public static void WaitFor(Func<bool> done, int seconds = 120)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    throw new TimeoutException();
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
