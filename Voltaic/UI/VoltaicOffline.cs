/*
 * Holds two modal dialogs. OfflineActivationForm shows a recipient address and a message body,
 * which callers supply through setEmailTo and setEmailBody, in read-only boxes. Its layout and
 * most of its text come from the form's own resources; only the close caption comes from the
 * Language resources. CredentialForm collects a domain, user name and password. getUserDetails
 * shows it modally and reports whether OK ended it, after which getUser, getDomain and getPassword
 * read the boxes. Its Load handler fills the user and domain from the current Windows identity and
 * puts focus on the password box.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Web;
using System.Windows.Forms;
using System.Resources;
using System.Reflection;
using System.Text;
using System.Security;

namespace Voltaic.UI
{
	/// <summary>
	/// Summary description for OfflineActivationForm.
	/// </summary>
	public class OfflineActivationForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label4;
		/// <summary>
		/// Set read-only in InitializeComponent, so the user can select and copy the text but not
		/// change it.
		/// </summary>
		protected System.Windows.Forms.TextBox emailTo;
		protected System.Windows.Forms.TextBox emailBody;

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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OfflineActivationForm));
			this.cancelButton = new System.Windows.Forms.Button();
			this.emailTo = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.emailBody = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// cancelButton
			// 
			resources.ApplyResources(this.cancelButton, "cancelButton");
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.UseVisualStyleBackColor = true;
			this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
			// 
			// emailTo
			// 
			this.emailTo.BackColor = System.Drawing.SystemColors.ButtonHighlight;
			resources.ApplyResources(this.emailTo, "emailTo");
			this.emailTo.Name = "emailTo";
			this.emailTo.ReadOnly = true;
			// 
			// label1
			// 
			resources.ApplyResources(this.label1, "label1");
			this.label1.Name = "label1";
			// 
			// label2
			// 
			resources.ApplyResources(this.label2, "label2");
			this.label2.Name = "label2";
			// 
			// label4
			// 
			resources.ApplyResources(this.label4, "label4");
			this.label4.Name = "label4";
			// 
			// emailBody
			// 
			this.emailBody.BackColor = System.Drawing.SystemColors.ButtonHighlight;
			resources.ApplyResources(this.emailBody, "emailBody");
			this.emailBody.Name = "emailBody";
			this.emailBody.ReadOnly = true;
			// 
			// OfflineActivationForm
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.emailBody);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.emailTo);
			this.Controls.Add(this.cancelButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.KeyPreview = true;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "OfflineActivationForm";
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.Load += new System.EventHandler(this.OfflineActivationForm_Load);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		public OfflineActivationForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			
			//
			// Pull languages from the language file now.
			//
			ResourceManager language = new ResourceManager("Voltaic.UI.Resources.Language", Assembly.GetExecutingAssembly());
			// The button is named cancel but is captioned with the Language close text, and
			// clicking it only closes the form.
			this.cancelButton.Text = language.GetString("closeButton.Text");
		}

		private void OfflineActivationForm_Load(object sender, System.EventArgs e)
		{
		}

		private void cancelButton_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		public void setEmailTo(String theEmailTo)
		{
			emailTo.Text = theEmailTo;
		}

		public void setEmailBody(String theEmailBody)
		{
			emailBody.Text = theEmailBody;
		}
	}

	/// <summary>
	/// Summary description for CredentialForm.
	/// </summary>
	public class CredentialForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.TextBox textDOMAIN;
		private System.Windows.Forms.TextBox textUSER;
		private System.Windows.Forms.TextBox textPASSWORD;
		private System.Windows.Forms.Label labelDOMAIN;
		private System.Windows.Forms.Label labelUSER;
		private System.Windows.Forms.Label labelPASSWORD;
		private System.Windows.Forms.Label labelTitle;
		private System.Windows.Forms.GroupBox groupBox;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button buttonCancel;

		public CredentialForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			//
			// Pull languages from the language file now.
			//
			ResourceManager language = new ResourceManager("Voltaic.UI.Resources.Language", Assembly.GetExecutingAssembly());
			this.Text = language.GetString("CredentialForm.Title.Text");
			labelTitle.Text = language.GetString("CredentialForm.Desc.Text");
			labelDOMAIN.Text = language.GetString("DomainLabel.Text");
			labelUSER.Text = language.GetString("UserLabel.Text");
			labelPASSWORD.Text = language.GetString("PasswordLabel.Text");
			buttonOK.Text = language.GetString("okButton.Text");
			buttonCancel.Text = language.GetString("cancelButton.Text");
		}

		public String getUser()
		{
			return textUSER.Text;
		}

		public String getDomain()
		{
			return textDOMAIN.Text;
		}

		/// <summary>
		/// Returns the box's text as typed; callers read it after getUserDetails has returned true.
		/// </summary>
		public String getPassword()
		{
			return textPASSWORD.Text;
		}

		/// <summary>
		/// Blocks until the dialog closes. buttonOK sets DialogResult.OK and is the AcceptButton,
		/// so OK or Enter give true; buttonCancel, Escape or closing the window give false.
		/// </summary>
		public bool getUserDetails()
		{
			DialogResult result = this.ShowDialog();
			if(result == DialogResult.OK)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		private void CredentialForm_Load(object sender, System.EventArgs e)
		{
            System.Security.Principal.WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent();

            this.textUSER.Text = identity.Name.Substring(identity.Name.IndexOf('\\') + 1);
            // The domain is the part before the first backslash, for example "CORP"; with no
            // backslash it falls back to Environment.UserDomainName.
            this.textDOMAIN.Text = identity.Name.Contains("\\") ? identity.Name.Split('\\')[0] : Environment.UserDomainName;
            
			// Draws buttonOK as the default button; Enter already confirms the dialog through
			// AcceptButton.
			this.buttonOK.NotifyDefault(true);
			// Focus goes to the password because the domain and user are already filled; its
			// TabIndex of 0 also puts it first in tab order within the group box.
			this.textPASSWORD.Focus();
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
			this.textDOMAIN = new System.Windows.Forms.TextBox();
			this.textUSER = new System.Windows.Forms.TextBox();
			this.textPASSWORD = new System.Windows.Forms.TextBox();
			this.labelDOMAIN = new System.Windows.Forms.Label();
			this.labelUSER = new System.Windows.Forms.Label();
			this.labelPASSWORD = new System.Windows.Forms.Label();
			this.labelTitle = new System.Windows.Forms.Label();
			this.groupBox = new System.Windows.Forms.GroupBox();
			this.buttonOK = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.groupBox.SuspendLayout();
			this.SuspendLayout();
			// 
			// textDOMAIN
			// 
			this.textDOMAIN.Location = new System.Drawing.Point(77, 27);
			this.textDOMAIN.Name = "textDOMAIN";
			this.textDOMAIN.Size = new System.Drawing.Size(172, 20);
			this.textDOMAIN.TabIndex = 1;
			// 
			// textUSER
			// 
			this.textUSER.Location = new System.Drawing.Point(77, 54);
			this.textUSER.Name = "textUSER";
			this.textUSER.Size = new System.Drawing.Size(172, 20);
			this.textUSER.TabIndex = 2;
			// 
			// textPASSWORD
			// 
			this.textPASSWORD.Location = new System.Drawing.Point(77, 81);
			this.textPASSWORD.Name = "textPASSWORD";
			this.textPASSWORD.PasswordChar = '*';
			this.textPASSWORD.Size = new System.Drawing.Size(172, 20);
			this.textPASSWORD.TabIndex = 0;
			// 
			// labelDOMAIN
			// 
			this.labelDOMAIN.AutoSize = true;
			this.labelDOMAIN.Location = new System.Drawing.Point(13, 27);
			this.labelDOMAIN.Name = "labelDOMAIN";
			this.labelDOMAIN.Size = new System.Drawing.Size(43, 13);
			this.labelDOMAIN.TabIndex = 3;
			this.labelDOMAIN.Text = "Domain";
			// 
			// labelUSER
			// 
			this.labelUSER.AutoSize = true;
			this.labelUSER.Location = new System.Drawing.Point(13, 54);
			this.labelUSER.Name = "labelUSER";
			this.labelUSER.Size = new System.Drawing.Size(55, 13);
			this.labelUSER.TabIndex = 4;
			this.labelUSER.Text = "Username";
			// 
			// labelPASSWORD
			// 
			this.labelPASSWORD.AutoSize = true;
			this.labelPASSWORD.Location = new System.Drawing.Point(13, 81);
			this.labelPASSWORD.Name = "labelPASSWORD";
			this.labelPASSWORD.Size = new System.Drawing.Size(53, 13);
			this.labelPASSWORD.TabIndex = 5;
			this.labelPASSWORD.Text = "Password";
			// 
			// labelTitle
			// 
			this.labelTitle.AutoSize = true;
			this.labelTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.labelTitle.Location = new System.Drawing.Point(21, 11);
			this.labelTitle.Name = "labelTitle";
			this.labelTitle.Size = new System.Drawing.Size(273, 52);
			this.labelTitle.TabIndex = 6;
			this.labelTitle.Text = "Your network requires you to authenticate in \r\norder to allow VoltaicHD to contac" +
				"t DaldeBex \r\n\r\nVoltaicHD does not store this password";
			// 
			// groupBox
			// 
			this.groupBox.Controls.Add(this.labelPASSWORD);
			this.groupBox.Controls.Add(this.labelUSER);
			this.groupBox.Controls.Add(this.labelDOMAIN);
			this.groupBox.Controls.Add(this.textPASSWORD);
			this.groupBox.Controls.Add(this.textUSER);
			this.groupBox.Controls.Add(this.textDOMAIN);
			this.groupBox.Location = new System.Drawing.Point(24, 86);
			this.groupBox.Name = "groupBox";
			this.groupBox.Size = new System.Drawing.Size(272, 135);
			this.groupBox.TabIndex = 7;
			this.groupBox.TabStop = false;
			this.groupBox.Text = "Please Enter Your Credentials";
			// 
			// buttonOK
			// 
			this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOK.Location = new System.Drawing.Point(140, 227);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size(75, 23);
			this.buttonOK.TabIndex = 8;
			this.buttonOK.Text = "OK";
			this.buttonOK.UseVisualStyleBackColor = true;
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(221, 227);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(75, 23);
			this.buttonCancel.TabIndex = 9;
			this.buttonCancel.Text = "Cancel";
			this.buttonCancel.UseVisualStyleBackColor = true;
			// 
			// CredentialForm
			// 
			this.AcceptButton = this.buttonOK;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(325, 261);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.groupBox);
			this.Controls.Add(this.labelTitle);
			this.Name = "CredentialForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Enter Login Details";
			this.Load += new System.EventHandler(this.CredentialForm_Load);
			this.groupBox.ResumeLayout(false);
			this.groupBox.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}



}
