/*
 * Drives a shown mainForm through its menu items, list and previewer, as a user would. Each test
 * gets a new form, its own output folder and reset settings saved to disk. Handlers that open
 * modal dialogs block the test thread, so a Dialogs must be running before the click to answer
 * them from its timer. WaitFor pumps messages while conversions run, and row states are read from
 * the list's progress column.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SHEDPLAYER3Lib;
using Voltaic.UI;
using Voltaic.UI.Properties;
using Voltaic.Util;
using Xunit;

namespace Voltaic.Tests
{
    /// <summary>What the main window does, through its own menus and handlers.</summary>
    public class MainFormTests : IDisposable
    {
        private readonly mainForm form = new mainForm();
        private readonly string output = Path.Combine(Clips.Folder, "main-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        public MainFormTests()
        {
            Directory.CreateDirectory(output);
            Settings.Default.Reset();
            Settings.Default.tempDirectoryLocation = output;
            Settings.Default.outputDirectoryType = 2;
            Settings.Default.outputDirectoryLocation = output;
            // Saving keeps the test folders through a later Reload, such as the one in the
            // preferences test, instead of falling back to defaults.
            Settings.Default.Save();
            form.Show();
        }

        public void Dispose()
        {
            form.Dispose();
        }

        private string progress(int row)
        {
            return (string)form.fileConversionList.Rows[row].Cells[VoltaicConstants.COL_PROGRESS].Value;
        }

        private Dialogs convert(params Action<Form>[] answers)
        {
            // Dialogs is made before the click, because the click returns only after its modal
            // dialogs are answered.
            Dialogs dialogs = new Dialogs(answers);
            form.convertMenuItem.PerformClick();
            return dialogs;
        }

        private void waitUntilFinished(int rows)
        {
            // A row counts as finished when it is completed, stopped or showing an error. WaitFor
            // throws after two minutes by default.
            Dialogs.WaitFor(() => Enumerable.Range(0, rows).All(row => progress(row) == VoltaicConstants.COMPLETED || progress(row) == "Stopped" || progress(row).StartsWith("Error")));
        }

        private Control previewerPart(string text)
        {
            // Finds the first part of the previewer whose text matches, as with the Trim and Info
            // buttons.
            return ((Control)form.previewer.GetOcx()).Controls.Cast<Control>().First(control => control.Text == text || control is TextBox && text == "" && control.Text == "");
        }

        [Fact]
        public void TheWindowOpensWithTheListThePreviewerAndTheMenus()
        {
            Assert.Equal(new[] { "Convert", "File", "Duration", "Trimmed", "Progress" }, form.fileConversionList.Columns.Cast<DataGridViewColumn>().Select(column => column.HeaderText));
            Assert.IsAssignableFrom<IShedPlayer3Ctl>(form.previewer.GetOcx());
            Assert.Equal(new[] { "&File", "&Tools", "&Help" }, form.MainMenuStrip.Items.Cast<ToolStripItem>().Select(item => item.Text));
        }

        [Fact]
        public void AddListsEachClipOnceWithItsDurationThumbnailAndPreviewAndReportsBadFilesAndNames()
        {
            string first = Clips.Mts("first", 2), second = Clips.Mov("second", 3), bad = Path.Combine(output, "bad.MTS"), unnamed = Path.Combine(output, "noextension");
            File.WriteAllText(bad, "not a movie");
            File.Copy(first, unnamed);
            // first is listed here, and the call below offers it again, where it must not be added
            // a second time.
            form.addFiles(new[] { first, second });
            using (Dialogs dialogs = new Dialogs())
            {
                form.addFiles(new[] { first, bad, unnamed });
                Assert.Equal(2, form.fileConversionList.RowCount);
                // Both bad files are reported in one message box, each path followed by its
                // reason: ffmpeg's error details for the text file and Invalid File for the name
                // without extension.
                string shown = Assert.Single(dialogs.Shown);
                Assert.Contains(bad + ":\nError Details:", shown);
                Assert.Contains(unnamed + ":\nInvalid File", shown);
            }
            Assert.True(form.Visible);
            Assert.Equal("0:00:03", form.fileConversionList.Rows[1].Cells[VoltaicConstants.COL_DURATION].Value);
            // Selecting the row loads its thumbnail, scaled to the box, and opens the clip in the
            // previewer.
            form.fileConversionList.CurrentCell = form.fileConversionList.Rows[1].Cells[1];
            Assert.Equal(form.thumbnailBox.Size, form.thumbnailBox.BackgroundImage.Size);
            Assert.Equal("second.MOV", ((Control)form.previewer.GetOcx()).Controls[0].Text);
        }

        [Fact]
        public void TrimInThePreviewerFillsTheTrimmedCellAndInfoShowsTheClip()
        {
            form.addFiles(new[] { Clips.Mts("trimmed", 4) });
            Control previewer = (Control)form.previewer.GetOcx();
            // These are the previewer's start and end boxes. The cell shows whole seconds only, so
            // 1.5 s appears as 0:00:01.
            previewer.Controls[2].Text = "1.5";
            previewer.Controls[3].Text = "3";
            ((Button)previewerPart("Trim")).PerformClick();
            Assert.Equal("0:00:01 - 0:00:03", form.fileConversionList.Rows[0].Cells[VoltaicConstants.COL_TRIMMED].Value);
            using (Dialogs dialogs = new Dialogs())
            {
                ((Button)previewerPart("Info")).PerformClick();
                // Clips.Mts returns the existing file on a second call, so this is the clip that
                // was added.
                Assert.StartsWith("MessageBoxForm: File: " + Clips.Mts("trimmed", 4) + "\nSize:", Assert.Single(dialogs.Shown));
            }
        }

        [Fact]
        public void ConvertShowsTheNoticeOnceThenConvertsEachClipToItsOwnFile()
        {
            Settings.Default.outputFormat = VoltaicConstants.OUTPUT_FORMAT_AVCHD;
            form.addFiles(new[] { Clips.Mts("one", 2), Clips.Mts("two", 2) });
            // The answers go in order: the notice, ticked so it isn't shown again, then one title
            // dialog per clip.
            using (Dialogs dialogs = convert(popup => { ((ConvertPopupForm)popup).doNotShowCheckBox.Checked = true; Dialogs.Click("continueButton")(popup); },
                                             Dialogs.Click("okButton"), Dialogs.Click("okButton")))
            {
                waitUntilFinished(2);
                Assert.Equal(new[] { "ConvertPopupForm", "TitleForm", "TitleForm" }, dialogs.Shown.Select(shown => shown.Split(':')[0]));
            }
            Assert.Equal(VoltaicConstants.COMPLETED, progress(0));
            Assert.Equal(VoltaicConstants.COMPLETED, progress(1));
            Assert.Equal(new[] { "one.m2ts", "two.m2ts" }, Directory.GetFiles(output, "*.m2ts").Select(Path.GetFileName).OrderBy(name => name));
            // With the notice off, the next run starts at the title dialog, and cancelling it is
            // the only answer given.
            using (Dialogs dialogs = convert(Dialogs.Click("cancelButton")))
            {
                Dialogs.WaitFor(() => dialogs.Shown.Count == 1);
                Assert.StartsWith("TitleForm", dialogs.Shown[0]);
            }
        }

        [Fact]
        public void JoinMoviesGivesOneFileUnderOneName()
        {
            Settings.Default.outputFormat = VoltaicConstants.OUTPUT_FORMAT_AVCHD;
            Settings.Default.avchdShowPopup = false;
            Settings.Default.joinMovies = true;
            form.addFiles(new[] { Clips.Mts("morning", 2), Clips.Mts("evening", 3) });
            // Join asks for one title only, and that name becomes the joined file's; 2 s plus 3 s
            // gives about 5 s.
            using (Dialogs dialogs = convert(title => { title.Controls["nameTextBox"].Text = "day"; Dialogs.Click("okButton")(title); }))
            {
                waitUntilFinished(2);
                Assert.Single(dialogs.Shown);
            }
            string joined = Assert.Single(Directory.GetFiles(output, "*.m2ts"));
            Assert.Equal("day.m2ts", Path.GetFileName(joined));
            Assert.InRange(double.Parse(Clips.Probe(joined, "format=duration"), System.Globalization.CultureInfo.InvariantCulture), 4.7, 5.5);
        }

        [Fact]
        public void PreferencesChooseTheFormatOfTheNextConversionAndStopEndsIt()
        {
            using (new Dialogs(preferences =>
            {
                PropertyGrid grid = ((PreferencesForm)preferences).settingsGrid;
                // The property is set through the grid's selected object, as editing the grid
                // would. OK must save it, and the Reload below checks that.
                TypeDescriptor.GetProperties(grid.SelectedObject)["outputFormat"].SetValue(grid.SelectedObject, VoltaicConstants.OUTPUT_FORMAT_AVI);
                Dialogs.Click("okButton")(preferences);
            }))
            {
                form.preferencesMenuItem.PerformClick();
            }
            Settings.Default.Reload();
            Assert.Equal(VoltaicConstants.OUTPUT_FORMAT_AVI, Settings.Default.outputFormat);

            form.addFiles(new[] { Clips.Mts("stopped", 8), Clips.Mts("next", 2) });
            // The AVI notice is still on, so the answers are the notice and one title per clip.
            using (convert(Dialogs.Click("continueButton"), Dialogs.Click("okButton"), Dialogs.Click("okButton")))
            {
                Dialogs.WaitFor(() => progress(0).StartsWith(VoltaicConstants.CONVERTING));
                // Stop ends the whole run while the first clip is converting, leaving the second
                // not started.
                form.stopMenuItem.PerformClick();
                waitUntilFinished(1);
            }
            Assert.Equal("Stopped", progress(0));
            Assert.Equal(VoltaicConstants.NOT_STARTED, progress(1));

            // Unticking the stopped row leaves only the second clip, so the next run asks for one
            // title.
            form.fileConversionList.Rows[0].Cells[VoltaicConstants.COL_CONVERTCHECK].Value = false;
            using (convert(Dialogs.Click("continueButton"), Dialogs.Click("okButton")))
                waitUntilFinished(2);
            Assert.Equal(VoltaicConstants.COMPLETED, progress(1));
            // The stopped clip left no .avi in the folder.
            Assert.Equal("next.avi", Path.GetFileName(Assert.Single(Directory.GetFiles(output, "*.avi"))));
        }

        [Fact]
        public void KeyPressesReachThePreviewerOnlyWhileTheWindowIsInFront()
        {
            TestMessageFilter filter = new TestMessageFilter(form, form.previewer);
            Control keyLabel = ((Control)form.previewer.GetOcx()).Controls[1];
            using (Form other = new Form())
            {
                other.Show();
                // With another window in front, a Space key message passed to the filter must not
                // reach the previewer's key label.
                Clips.Run("xdotool", "windowfocus --sync " + other.Handle);
                Message key = Message.Create(form.Handle, 256, (IntPtr)Keys.Space, IntPtr.Zero);
                filter.PreFilterMessage(ref key);
                Assert.Equal("", keyLabel.Text);
            }
            Clips.Run("xdotool", "windowfocus --sync " + form.Handle);
            Message press = Message.Create(form.Handle, 256, (IntPtr)Keys.Space, IntPtr.Zero);
            // With the main window in front, the key reaches the previewer, and false lets the
            // message go on to normal handling.
            Assert.False(filter.PreFilterMessage(ref press));
            Assert.Equal("Key: Space", keyLabel.Text);
        }
    }
}
