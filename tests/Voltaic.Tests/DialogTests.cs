/*
 * Drives the title dialog, the convert notice and the main window's About text directly, by
 * showing the forms and pressing their buttons through click. Each test starts from reset
 * settings, and the notice tests Reload afterwards to see what was saved.
 */
using System;
using System.Windows.Forms;
using Voltaic.UI;
using Voltaic.UI.Properties;
using Voltaic.Util;
using Xunit;

namespace Voltaic.Tests
{
    /// <summary>The title dialog, the convert notice and the About text.</summary>
    public class DialogTests
    {
        public DialogTests()
        {
            Settings.Default.Reset();
        }

        /// <summary>
        /// Looks the button up by control name among the form's direct children and presses it as a
        /// user would.
        /// </summary>
        private static void click(Form form, string button)
        {
            ((Button)form.Controls[button]).PerformClick();
        }

        [Theory]
        [InlineData("")]
        [InlineData("what?")]
        [InlineData("a/b")]
        public void TitleFormRefusesEmptyOrReservedNames(string name)
        {
            // Empty names and names holding ? or / are refused, since Windows file names can't
            // contain those characters.
            using (TitleForm form = new TitleForm())
            {
                form.setData("Movie File: clip.MTS", "clip", false);
                form.Show();
                form.Controls["nameTextBox"].Text = name;
                click(form, "okButton");
                // A refusal leaves the form open with its warning label visible, and the name
                // stays as setData gave it.
                Assert.False(form.wasAccepted());
                Assert.True(form.Visible);
                Assert.True(form.Controls["validFileNameLabel"].Visible);
                Assert.Equal("clip", form.getName());
            }
        }

        [Fact]
        public void TitleFormAcceptsAGoodNameAndOffersTheTitleOutsideAvchd()
        {
            using (TitleForm form = new TitleForm())
            {
                // With WMV output and true passed to setData, the add-title box is enabled and
                // ticked.
                Settings.Default.outputFormat = VoltaicConstants.OUTPUT_FORMAT_WMV;
                form.setData("Movie File: clip.MTS", "clip", true);
                form.Show();
                Assert.True(form.addTitleCheck.Enabled && form.addTitleCheck.Checked);
                form.Controls["nameTextBox"].Text = "Holiday 2008";
                click(form, "okButton");
                Assert.True(form.wasAccepted());
                Assert.Equal("Holiday 2008", form.getName());
                Assert.True(form.hasAddTitle());
            }
            using (TitleForm form = new TitleForm())
            {
                // AVCHD output disables and clears the box even though setData passes true.
                Settings.Default.outputFormat = VoltaicConstants.OUTPUT_FORMAT_AVCHD;
                form.setData("Movie File: clip.MTS", "clip", true);
                Assert.False(form.addTitleCheck.Enabled || form.addTitleCheck.Checked);
            }
        }

        [Theory]
        [InlineData(VoltaicConstants.OUTPUT_FORMAT_AVI)]
        [InlineData(VoltaicConstants.OUTPUT_FORMAT_AVCHD)]
        public void ConvertNoticeKeepsDoNotShowAgainForItsFormat(int format)
        {
            Settings.Default.outputFormat = format;
            using (ConvertPopupForm form = new ConvertPopupForm())
            {
                form.Show();
                Assert.False(form.doNotShowCheckBox.Checked);
                form.doNotShowCheckBox.Checked = true;
                click(form, "continueButton");
                Assert.True(form.wasAccepted());
            }
            // Reload reads the saved values. Ticking do-not-show and continuing must turn off only
            // this format's notice, so the other format's flag stays true.
            Settings.Default.Reload();
            bool avchd = format == VoltaicConstants.OUTPUT_FORMAT_AVCHD;
            Assert.False(avchd ? Settings.Default.avchdShowPopup : Settings.Default.aviMovShowPopup);
            Assert.True(avchd ? Settings.Default.aviMovShowPopup : Settings.Default.avchdShowPopup);
        }

        [Fact]
        public void ConvertNoticeCancelKeepsTheSetting()
        {
            using (ConvertPopupForm form = new ConvertPopupForm())
            {
                form.Show();
                form.doNotShowCheckBox.Checked = true;
                // Cancel discards the tick, so the AVI/MOV notice stays on.
                click(form, "cancelButton");
                Assert.False(form.wasAccepted());
            }
            Assert.True(Settings.Default.aviMovShowPopup);
        }

        [Fact]
        public void AboutShowsProductVersionAndBuildLabel()
        {
            using (mainForm form = new mainForm())
            {
                // The About text must hold the product name, the version with its build number and
                // the build's configuration label.
                string about = form.getAboutText();
                Assert.Contains(BuildInfo.getProductName(), about);
                Assert.Contains("Version 2.5.100.0 (Build 100)", about);
                Assert.Contains("Release", about);
                Assert.Contains("http://daldebex.example/voltaichd?affiliate_id=1", about);
            }
        }
    }
}
