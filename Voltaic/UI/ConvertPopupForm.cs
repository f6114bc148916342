/*
 * Shows a notice before conversion whose message and "do not show again" choice depend on whether
 * the saved output format is AVCHD or another format. The constructor loads the captions and both
 * messages from the Language resources. The Load handler picks the message and sets the checkbox
 * to the inverse of the matching show-popup setting. Continue writes the inverted checkbox back to
 * that same setting, saves the settings and marks the form accepted, while Cancel closes without
 * saving. Callers read wasAccepted after the form closes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Resources;
using System.Reflection;
using Voltaic.Util;

namespace Voltaic.UI
{
	/// <summary>
	/// Summary description for ConvertPopupForm.
	/// </summary>
	public class ConvertPopupForm : System.Windows.Forms.Form
	{
		// Record whether the user pressed irregardless, or note.
		private bool accepted;

		// Messages
		private String AVCHDMessage;
		private String AVIMessage;
		private System.ComponentModel.IContainer components;
        internal System.Windows.Forms.CheckBox doNotShowCheckBox;
		private System.Windows.Forms.Label infoLabel;
		private System.Windows.Forms.Button continueButton;
		private System.Windows.Forms.Button cancelButton;

		/// <summary>
		/// A constructor to intialize the form and then some other stuff.
		/// </summary>
		public ConvertPopupForm()
		{
			// Get form out quickly.
			InitializeComponent();

			accepted = false;
			
			//
			// Pull languages from the language file now.
			//
			ResourceManager language = new ResourceManager("Voltaic.UI.Resources.Language", Assembly.GetExecutingAssembly());
			this.Text = language.GetString("convertNotice.Text");
			this.doNotShowCheckBox.Text = language.GetString("doNotShowAgain.Text");
			this.cancelButton.Text = language.GetString("cancelButton.Text");
			this.continueButton.Text = language.GetString("continueButton.Text");
			// Both messages are kept so that Load can choose between them each time the form is
			// shown, without reading the resources again.
			AVCHDMessage = language.GetString("convertAVCHDMessage.Text");
			AVIMessage = language.GetString("convertAVIMessage.Text");
		}

		private void ConvertPopupForm_Load(object sender, EventArgs e)
		{
			if(UI.Properties.Settings.Default.outputFormat == (int)VoltaicConstants.OutputFormat.AVCHD)
			{
				infoLabel.Text = AVCHDMessage;
				// The checkbox is the inverse of the setting: avchdShowPopup being true leaves it
				// unchecked.
				doNotShowCheckBox.Checked = !UI.Properties.Settings.Default.avchdShowPopup;
			}
			else
			{
				infoLabel.Text = AVIMessage;
				doNotShowCheckBox.Checked = !UI.Properties.Settings.Default.aviMovShowPopup;
			}

			// Reset on every load, so a reused form that was accepted before reports false until
			// Continue is pressed again.
			accepted = false;
		}

		private void cancelButton_Click(object sender, EventArgs e)
		{
			accepted = false;
			this.Close();
		}

		private void continueButton_Click(object sender, EventArgs e)
		{
			if(UI.Properties.Settings.Default.outputFormat == (int)VoltaicConstants.OutputFormat.AVCHD)
			{
				// Only the setting for the current format changes; the other format's popup choice
				// is kept as it was.
				UI.Properties.Settings.Default.avchdShowPopup = !doNotShowCheckBox.Checked;
				UI.Properties.Settings.Default.Save();
			}
			else
			{
				UI.Properties.Settings.Default.aviMovShowPopup = !doNotShowCheckBox.Checked;
				UI.Properties.Settings.Default.Save();
			}
			accepted = true;
			this.Close();
		}

		/// <summary>
		/// False after Cancel, after closing from the title bar, or before the form has been shown;
		/// true only after Continue.
		/// </summary>
		public Boolean wasAccepted()
		{
			return accepted;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.doNotShowCheckBox = new System.Windows.Forms.CheckBox();
			this.infoLabel = new System.Windows.Forms.Label();
			this.continueButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// doNotShowCheckBox
			// 
			this.doNotShowCheckBox.AutoSize = true;
			this.doNotShowCheckBox.BackColor = System.Drawing.Color.Transparent;
			this.doNotShowCheckBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
			this.doNotShowCheckBox.Location = new System.Drawing.Point(15, 149);
			this.doNotShowCheckBox.Name = "doNotShowCheckBox";
			this.doNotShowCheckBox.Size = new System.Drawing.Size(179, 17);
			this.doNotShowCheckBox.TabIndex = 98;
			this.doNotShowCheckBox.Text = "Do not show this message again";
			this.doNotShowCheckBox.UseVisualStyleBackColor = false;
			// 
			// infoLabel
			// 
			this.infoLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
			this.infoLabel.Location = new System.Drawing.Point(12, 17);
			this.infoLabel.Margin = new System.Windows.Forms.Padding(3, 8, 3, 0);
			this.infoLabel.Name = "infoLabel";
			this.infoLabel.Size = new System.Drawing.Size(263, 123);
			this.infoLabel.TabIndex = 97;
			this.infoLabel.Text = "Text goes here.";
			// 
			// continueButton
			// 
			this.continueButton.Location = new System.Drawing.Point(200, 172);
			this.continueButton.Name = "continueButton";
			this.continueButton.Size = new System.Drawing.Size(75, 23);
			this.continueButton.TabIndex = 96;
			this.continueButton.Text = "Continue";
			this.continueButton.UseVisualStyleBackColor = true;
			this.continueButton.Click += new System.EventHandler(this.continueButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.Location = new System.Drawing.Point(119, 172);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 99;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.UseVisualStyleBackColor = true;
			this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
			// 
			// ConvertPopupForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(287, 207);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.doNotShowCheckBox);
			this.Controls.Add(this.infoLabel);
			this.Controls.Add(this.continueButton);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ConvertPopupForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Convert Notice";
			this.Load += new System.EventHandler(this.ConvertPopupForm_Load);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
