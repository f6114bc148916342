/*
 * Checks that the event provider wrapping the player control passes TrimChanged and InfoClicked to
 * subscribed handlers, stops passing one after its handler is removed, and stops passing all after
 * Dispose. Each event is raised by clicking the control's button with that caption, and both
 * counters are compared after each phase.
 */
using System.Linq;
using System.Windows.Forms;
using SHEDPLAYER3Lib;
using ShedPlayer3Stub;
using Xunit;

namespace Voltaic.Tests
{
    public class PreviewerEventsTests
    {
        /// <summary>
        /// Takes the first child whose Text equals the caption; First throws if none matches, so a
        /// renamed caption fails the test here rather than at an assertion.
        /// </summary>
        private static void click(Control control, string button)
        {
            ((Button)control.Controls.Cast<Control>().First(part => part.Text == button)).PerformClick();
        }

        [Fact]
        public void TheEventProviderAdvisesRemovesAndReleasesHandlersOnTheControlsConnectionPoint()
        {
            using (Form host = new Form())
            {
                ShedPlayer3Control control = new ShedPlayer3Control();
                host.Controls.Add(control);
                // PerformClick raises Click only when the button can be selected, which needs it
                // visible, so the control sits on a shown form before any click.
                host.Show();
                control.showMovie(control.addMovie("clip.MTS"));
                int trims = 0, infos = 0;
                _IShedPlayer3CtlEvents_EventProvider provider = new _IShedPlayer3CtlEvents_EventProvider(control);
                _IShedPlayer3CtlEvents_Event events = provider;
                _IShedPlayer3CtlEvents_TrimChangedEventHandler onTrim = () => trims++;
                _IShedPlayer3CtlEvents_InfoClickedEventHandler onInfo = () => infos++;
                events.TrimChanged += onTrim;
                events.InfoClicked += onInfo;
                click(control, "Trim");
                click(control, "Info");
                Assert.Equal(new[] { 1, 1 }, new[] { trims, infos });

                events.InfoClicked -= onInfo;
                click(control, "Trim");
                click(control, "Info");
                Assert.Equal(new[] { 2, 1 }, new[] { trims, infos });

                // onTrim is never removed, so the count staying at 2 after this click shows that
                // Dispose itself detached the handlers.
                provider.Dispose();
                click(control, "Trim");
                Assert.Equal(2, trims);
            }
        }
    }
}
