/*
 * Asks for the output name of a finished movie and whether to add a title to it. Callers fill it
 * with setData before showing it, then read wasAccepted, getName and hasAddTitle after it closes.
 * The OK handler closes the form only for a usable file name. Otherwise it restores the name
 * passed to setData and shows a red warning while the form stays open.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;
using Voltaic.Util;

namespace Voltaic.UI
{
	/// <summary>
	/// Summary description for TitleForm.
	/// </summary>
	public class TitleForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Label movieFileLabel;
		private System.Windows.Forms.Label nameLabel;
		private System.Windows.Forms.TextBox nameTextBox;
		internal System.Windows.Forms.CheckBox addTitleCheck;
		private System.Windows.Forms.Label titleInfoLabel;
		private System.Windows.Forms.Label validFileNameLabel;

		/// <summary>
		/// Name passed to setData; the OK handler puts it back into the text box when the typed
		/// name is refused.
		/// </summary>
		private String originalName;
		private bool accepted;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TitleForm));
			this.cancelButton = new System.Windows.Forms.Button();
			this.okButton = new System.Windows.Forms.Button();
			this.movieFileLabel = new System.Windows.Forms.Label();
			this.nameLabel = new System.Windows.Forms.Label();
			this.nameTextBox = new System.Windows.Forms.TextBox();
			this.addTitleCheck = new System.Windows.Forms.CheckBox();
			this.titleInfoLabel = new System.Windows.Forms.Label();
			this.validFileNameLabel = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// cancelButton
			// 
			this.cancelButton.Location = new System.Drawing.Point(327, 188);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 2;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.UseVisualStyleBackColor = true;
			this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
			// 
			// okButton
			// 
			this.okButton.Location = new System.Drawing.Point(246, 188);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.TabIndex = 3;
			this.okButton.Text = "OK";
			this.okButton.UseVisualStyleBackColor = true;
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			// 
			// movieFileLabel
			// 
			this.movieFileLabel.AutoSize = true;
			this.movieFileLabel.Location = new System.Drawing.Point(12, 19);
			this.movieFileLabel.Name = "movieFileLabel";
			this.movieFileLabel.Size = new System.Drawing.Size(58, 13);
			this.movieFileLabel.TabIndex = 4;
			this.movieFileLabel.Text = "Movie File:";
			// 
			// nameLabel
			// 
			this.nameLabel.AutoSize = true;
			this.nameLabel.Location = new System.Drawing.Point(12, 60);
			this.nameLabel.Name = "nameLabel";
			this.nameLabel.Size = new System.Drawing.Size(38, 13);
			this.nameLabel.TabIndex = 5;
			this.nameLabel.Text = "Name:";
			// 
			// nameTextBox
			// 
			this.nameTextBox.Location = new System.Drawing.Point(15, 76);
			this.nameTextBox.Name = "nameTextBox";
			this.nameTextBox.Size = new System.Drawing.Size(387, 20);
			this.nameTextBox.TabIndex = 6;
			// 
			// addTitleCheck
			// 
			this.addTitleCheck.AutoSize = true;
			this.addTitleCheck.BackColor = System.Drawing.Color.Transparent;
			this.addTitleCheck.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
			this.addTitleCheck.Location = new System.Drawing.Point(15, 116);
			this.addTitleCheck.Name = "addTitleCheck";
			this.addTitleCheck.Size = new System.Drawing.Size(112, 17);
			this.addTitleCheck.TabIndex = 90;
			this.addTitleCheck.Text = "Add Title to Movie";
			this.addTitleCheck.UseVisualStyleBackColor = false;
			// 
			// titleInfoLabel
			// 
			this.titleInfoLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
			this.titleInfoLabel.Location = new System.Drawing.Point(12, 144);
			this.titleInfoLabel.Margin = new System.Windows.Forms.Padding(3, 8, 3, 0);
			this.titleInfoLabel.Name = "titleInfoLabel";
			this.titleInfoLabel.Size = new System.Drawing.Size(309, 44);
			this.titleInfoLabel.TabIndex = 91;
			this.titleInfoLabel.Text = "Adds a title to your movie, very simple at the moment. Visit our website shedwor" +
				"x.com to give us some feedback.";
			// 
			// validFileNameLabel
			// 
			this.validFileNameLabel.AutoSize = true;
			this.validFileNameLabel.ForeColor = System.Drawing.Color.Red;
			this.validFileNameLabel.Location = new System.Drawing.Point(260, 99);
			this.validFileNameLabel.Name = "validFileNameLabel";
			this.validFileNameLabel.Size = new System.Drawing.Size(145, 13);
			this.validFileNameLabel.TabIndex = 92;
			this.validFileNameLabel.Text = "Please enter a valid file name";
			this.validFileNameLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
			this.validFileNameLabel.Visible = false;
			// 
			// TitleForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(417, 227);
			this.Controls.Add(this.validFileNameLabel);
			this.Controls.Add(this.titleInfoLabel);
			this.Controls.Add(this.addTitleCheck);
			this.Controls.Add(this.nameTextBox);
			this.Controls.Add(this.nameLabel);
			this.Controls.Add(this.movieFileLabel);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.okButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "TitleForm";
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Settings for Finished Movie";
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		public TitleForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			accepted = false;
		}

		public void setData(String labelText, String name, Boolean addTitle)
		{
			movieFileLabel.Text = labelText;
			originalName = name;
			nameTextBox.Text = name;

			// For VOB, MPEG2 and AVCHD output the title option is forced off and disabled, so
			// hasAddTitle returns false whatever the caller passed; other formats take addTitle as
			// given.
			if(UI.Properties.Settings.Default.outputFormat == (int)VoltaicConstants.OutputFormat.VOB ||
				UI.Properties.Settings.Default.outputFormat == (int)VoltaicConstants.OutputFormat.MPEG2 ||
				UI.Properties.Settings.Default.outputFormat == (int)VoltaicConstants.OutputFormat.AVCHD)
			{
				this.addTitleCheck.Checked = false;
				this.addTitleCheck.Enabled = false;
			}
			else
			{
				this.addTitleCheck.Checked = addTitle;
				this.addTitleCheck.Enabled = true;
			}

			// Hides any warning left from an earlier refused name when the form is reused.
			validFileNameLabel.Visible = false;

			// Starts unaccepted so that a form reused after an earlier OK reports false unless OK
			// succeeds again.
			accepted = false;
		}

		private void cancelButton_Click(object sender, System.EventArgs e)
		{
			accepted = false;
			this.Close();
		}

		private void okButton_Click(object sender, System.EventArgs e)
		{
			// Make sure the name is valid
			if( (nameTextBox.Text.Length <= 0) ||
				(nameTextBox.Text.IndexOfAny(new char[]{'\\', '/', ':', '*', '?', '"', '<', '>', '|'}) >= 0) ||
				(nameTextBox.Text.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0) )
			{
				// For an empty name, one holding \ / : * ? " < > |, or one the system refuses
				// (control characters on Windows), the text reverts to the name given to setData,
				// the warning shows and the form stays open.
				nameTextBox.Text = originalName;
				validFileNameLabel.Visible = true;
			}
			else
			{
				accepted = true;
				this.Close();
			}
		}

		public bool wasAccepted()
		{
			return accepted;
		}

		public String getName()
		{
			// Reads the text box directly, so after an accepted close it holds the validated name,
			// but after Cancel it holds whatever was last typed.
			return nameTextBox.Text;
		}

		public bool hasAddTitle()
		{
			return addTitleCheck.Checked;
		}
	}
}
