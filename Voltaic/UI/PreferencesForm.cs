/*
 * A dialog that edits the application settings through a property grid bound directly to the live
 * settings object. Any change in the grid takes effect in memory at once. OK writes the settings
 * to storage, and Cancel, or Escape, re-reads the stored values and drops the edits.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Voltaic.UI
{
	/// <summary>
	/// Edits the user settings; OK saves them, Cancel puts back what was saved.
	/// </summary>
	public class PreferencesForm : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components = null;
		internal System.Windows.Forms.PropertyGrid settingsGrid;
		internal System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;

		public PreferencesForm()
		{
			InitializeComponent();
			// The grid edits Settings.Default itself, not a copy, which is why Cancel has to
			// reload.
			settingsGrid.SelectedObject = UI.Properties.Settings.Default;
		}

		private void okButton_Click(object sender, EventArgs e)
		{
			// Save persists the in-memory values that the grid has already changed.
			UI.Properties.Settings.Default.Save();
			this.Close();
		}

		private void cancelButton_Click(object sender, EventArgs e)
		{
			// Reload overwrites the in-memory values with the last saved ones.
			UI.Properties.Settings.Default.Reload();
			this.Close();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Disposing the container frees the components registered with it. The controls are
			// freed by base.Dispose.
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
			this.settingsGrid = new System.Windows.Forms.PropertyGrid();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// settingsGrid
			// 
			this.settingsGrid.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.settingsGrid.Location = new System.Drawing.Point(12, 12);
			this.settingsGrid.Name = "settingsGrid";
			this.settingsGrid.Size = new System.Drawing.Size(400, 380);
			this.settingsGrid.TabIndex = 0;
			// 
			// okButton
			// 
			this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.okButton.Location = new System.Drawing.Point(256, 402);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.TabIndex = 1;
			this.okButton.Text = "OK";
			this.okButton.UseVisualStyleBackColor = true;
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.cancelButton.Location = new System.Drawing.Point(337, 402);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 2;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.UseVisualStyleBackColor = true;
			this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
			// 
			// PreferencesForm
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(424, 437);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.settingsGrid);
			this.MinimizeBox = false;
			this.Name = "PreferencesForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Preferences";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
