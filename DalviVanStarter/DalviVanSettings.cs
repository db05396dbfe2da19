/*
 * A settings dialog that fills its fields from DalviVanRegistry when built and writes them back
 * when OK is clicked. Each button sets DialogResult and then disposes the form. Text fields are
 * stored as typed, while both ports must parse as int.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ServiceModel;
using GarneLio;

namespace DalviVanStarter
{
	public class DalviVanSettings : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label lblLogDir;
		private System.Windows.Forms.TextBox tbLogDir;
		private System.Windows.Forms.Label lblExtIp;
		private System.Windows.Forms.Label lblExtPort;
		private System.Windows.Forms.TextBox tbExtIp;
		private System.Windows.Forms.TextBox tbExtPort;
		/// <summary>
		/// Shown when the extender port fails to parse. Nothing in this form hides it again.
		/// </summary>
		private System.Windows.Forms.Label lblInvalidExtPort;
		private System.Windows.Forms.CheckBox cbLogging;
		private System.Windows.Forms.Label lblLogging;
		private System.Windows.Forms.Label lblInvalidPort;
		private System.Windows.Forms.Label lblTitle;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.TextBox tbPort;
		private System.Windows.Forms.TextBox tbUrl;
		private System.Windows.Forms.Label lblPort;
		private System.Windows.Forms.Label lblUrl;
		
		/// <summary>
		/// Designer variable used to keep track of non-visual components.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		
		public DalviVanSettings()
		{
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();
			
			tbUrl.Text = DalviVanRegistry.GetUrl();
			// Ports are shown as text, so OK must parse them back. The text boxes accept any
			// characters.
			tbPort.Text = DalviVanRegistry.GetPort().ToString();
			tbExtIp.Text = DalviVanRegistry.GetExtIp();
			tbExtPort.Text = DalviVanRegistry.GetExtPort().ToString();
			cbLogging.Checked = DalviVanRegistry.GetLogging();
			tbLogDir.Text = DalviVanRegistry.GetLogDir();
			// The invalid port label already starts hidden from the designer. OK shows it, and
			// nothing hides it again.
			lblInvalidPort.Visible = false;
		}
		
		/// <summary>
		/// Saves the address, extender address and logging options before either port is parsed, so
		/// they are stored even when a port is rejected.
		/// </summary>
		void BtnOKClick(object sender, EventArgs e)
		{
			String newUrl = tbUrl.Text;
			String newPort = tbPort.Text;
			String newExtIp = tbExtIp.Text;
			String newExtPort = tbExtPort.Text;
			bool newLogging = cbLogging.Checked;
			String newLogDir = tbLogDir.Text;
			
			// These four values are stored with no checks, so empty text is saved as it is.
			DalviVanRegistry.SetUrl( newUrl );
			DalviVanRegistry.SetExtIp( newExtIp );
			DalviVanRegistry.SetLogging( newLogging );
			DalviVanRegistry.SetLogDir( newLogDir );
			
			// Only the local port decides whether the dialog closes. A bad extender port shows its
			// label, but the dialog still returns OK.
			bool processedPort = true;
			try
			{
				// Text that is empty, not a number or outside the int range makes Parse throw. The
				// old port then stays stored and the dialog stays open for a correction.
				DalviVanRegistry.SetPort( int.Parse(newPort) );
			} catch {
				lblInvalidPort.Visible = true;
				processedPort = false;
			}
			
			try
			{
				// If this parse fails, the previously stored extender port stays, and
				// processedPort is left unchanged.
				DalviVanRegistry.SetExtPort( int.Parse(newExtPort) );
			} catch {
				lblInvalidExtPort.Visible = true;
			}
			
			
			// On OK the tray icon restarts the service with the new values. A dialog left open
			// with a bad port restarts nothing.
			if( processedPort ) {
				DialogResult = DialogResult.OK;
				// Setting DialogResult first lets ShowDialog return OK. The caller later calls
				// Dispose again, and a Form allows repeated Dispose calls.
				Dispose();
			}
		}
		
		void BtnCancelClick(object sender, EventArgs e)
		{
			// Cancel writes nothing, so the registry keeps the values it had when the dialog
			// opened.
			DialogResult = DialogResult.Cancel;
			Dispose();
		}
		
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Components held in the container are released only on explicit disposal, not from a
			// finalizer.
			if (disposing) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
		
		/// <summary>
		/// Tab order follows TabIndex. OK is 4 and Cancel is 5, so the extender and log fields (10
		/// to 16) are reached only after the buttons.
		/// </summary>
		private void InitializeComponent()
		{
			this.lblUrl = new System.Windows.Forms.Label();
			this.lblPort = new System.Windows.Forms.Label();
			this.tbUrl = new System.Windows.Forms.TextBox();
			this.tbPort = new System.Windows.Forms.TextBox();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.lblTitle = new System.Windows.Forms.Label();
			this.lblInvalidPort = new System.Windows.Forms.Label();
			this.lblLogging = new System.Windows.Forms.Label();
			this.cbLogging = new System.Windows.Forms.CheckBox();
			this.lblInvalidExtPort = new System.Windows.Forms.Label();
			this.tbExtPort = new System.Windows.Forms.TextBox();
			this.tbExtIp = new System.Windows.Forms.TextBox();
			this.lblExtPort = new System.Windows.Forms.Label();
			this.lblExtIp = new System.Windows.Forms.Label();
			this.tbLogDir = new System.Windows.Forms.TextBox();
			this.lblLogDir = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// lblUrl
			// 
			this.lblUrl.Location = new System.Drawing.Point(3, 72);
			this.lblUrl.Name = "lblUrl";
			this.lblUrl.Size = new System.Drawing.Size(76, 20);
			this.lblUrl.TabIndex = 0;
			this.lblUrl.Text = "Url";
			this.lblUrl.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// lblPort
			// 
			this.lblPort.Location = new System.Drawing.Point(3, 98);
			this.lblPort.Name = "lblPort";
			this.lblPort.Size = new System.Drawing.Size(76, 20);
			this.lblPort.TabIndex = 1;
			this.lblPort.Text = "Port";
			this.lblPort.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// tbUrl
			// 
			this.tbUrl.Location = new System.Drawing.Point(91, 69);
			this.tbUrl.Name = "tbUrl";
			this.tbUrl.Size = new System.Drawing.Size(385, 20);
			this.tbUrl.TabIndex = 2;
			// 
			// tbPort
			// 
			this.tbPort.Location = new System.Drawing.Point(91, 95);
			this.tbPort.Name = "tbPort";
			this.tbPort.Size = new System.Drawing.Size(73, 20);
			this.tbPort.TabIndex = 3;
			// 
			// btnOK
			// 
			this.btnOK.Location = new System.Drawing.Point(91, 242);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(75, 23);
			this.btnOK.TabIndex = 4;
			this.btnOK.Text = "OK";
			this.btnOK.UseVisualStyleBackColor = true;
			this.btnOK.Click += new System.EventHandler(this.BtnOKClick);
			// 
			// btnCancel
			// 
			this.btnCancel.Location = new System.Drawing.Point(185, 242);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 5;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			this.btnCancel.Click += new System.EventHandler(this.BtnCancelClick);
			// 
			// lblTitle
			// 
			this.lblTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lblTitle.Location = new System.Drawing.Point(91, 18);
			this.lblTitle.Name = "lblTitle";
			this.lblTitle.Size = new System.Drawing.Size(355, 31);
			this.lblTitle.TabIndex = 6;
			this.lblTitle.Text = "DalviVan Settings";
			// 
			// lblInvalidPort
			// 
			this.lblInvalidPort.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lblInvalidPort.ForeColor = System.Drawing.Color.Red;
			this.lblInvalidPort.Location = new System.Drawing.Point(173, 98);
			this.lblInvalidPort.Name = "lblInvalidPort";
			this.lblInvalidPort.Size = new System.Drawing.Size(100, 17);
			this.lblInvalidPort.TabIndex = 7;
			this.lblInvalidPort.Text = "Invalid Port";
			this.lblInvalidPort.Visible = false;
			// 
			// lblLogging
			// 
			this.lblLogging.Location = new System.Drawing.Point(3, 210);
			this.lblLogging.Name = "lblLogging";
			this.lblLogging.Size = new System.Drawing.Size(76, 20);
			this.lblLogging.TabIndex = 8;
			this.lblLogging.Text = "Logging";
			this.lblLogging.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// cbLogging
			// 
			this.cbLogging.Location = new System.Drawing.Point(92, 206);
			this.cbLogging.Name = "cbLogging";
			this.cbLogging.Size = new System.Drawing.Size(104, 24);
			this.cbLogging.TabIndex = 9;
			this.cbLogging.UseVisualStyleBackColor = true;
			// 
			// lblInvalidExtPort
			// 
			this.lblInvalidExtPort.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lblInvalidExtPort.ForeColor = System.Drawing.Color.Red;
			this.lblInvalidExtPort.Location = new System.Drawing.Point(174, 151);
			this.lblInvalidExtPort.Name = "lblInvalidExtPort";
			this.lblInvalidExtPort.Size = new System.Drawing.Size(100, 17);
			this.lblInvalidExtPort.TabIndex = 14;
			this.lblInvalidExtPort.Text = "Invalid Port";
			this.lblInvalidExtPort.Visible = false;
			// 
			// tbExtPort
			// 
			this.tbExtPort.Location = new System.Drawing.Point(91, 148);
			this.tbExtPort.Name = "tbExtPort";
			this.tbExtPort.Size = new System.Drawing.Size(73, 20);
			this.tbExtPort.TabIndex = 13;
			// 
			// tbExtIp
			// 
			this.tbExtIp.Location = new System.Drawing.Point(91, 122);
			this.tbExtIp.Name = "tbExtIp";
			this.tbExtIp.Size = new System.Drawing.Size(138, 20);
			this.tbExtIp.TabIndex = 12;
			// 
			// lblExtPort
			// 
			this.lblExtPort.Location = new System.Drawing.Point(4, 151);
			this.lblExtPort.Name = "lblExtPort";
			this.lblExtPort.Size = new System.Drawing.Size(76, 20);
			this.lblExtPort.TabIndex = 11;
			this.lblExtPort.Text = "Extender Port";
			this.lblExtPort.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// lblExtIp
			// 
			this.lblExtIp.Location = new System.Drawing.Point(4, 125);
			this.lblExtIp.Name = "lblExtIp";
			this.lblExtIp.Size = new System.Drawing.Size(76, 20);
			this.lblExtIp.TabIndex = 10;
			this.lblExtIp.Text = "Extender Ip";
			this.lblExtIp.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// tbLogDir
			// 
			this.tbLogDir.Location = new System.Drawing.Point(91, 174);
			this.tbLogDir.Name = "tbLogDir";
			this.tbLogDir.Size = new System.Drawing.Size(385, 20);
			this.tbLogDir.TabIndex = 16;
			// 
			// lblLogDir
			// 
			this.lblLogDir.Location = new System.Drawing.Point(4, 176);
			this.lblLogDir.Name = "lblLogDir";
			this.lblLogDir.Size = new System.Drawing.Size(76, 20);
			this.lblLogDir.TabIndex = 15;
			this.lblLogDir.Text = "Log Dir";
			this.lblLogDir.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// DalviVanSettings
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(565, 319);
			this.Controls.Add(this.tbLogDir);
			this.Controls.Add(this.lblLogDir);
			this.Controls.Add(this.lblInvalidExtPort);
			this.Controls.Add(this.tbExtPort);
			this.Controls.Add(this.tbExtIp);
			this.Controls.Add(this.lblExtPort);
			this.Controls.Add(this.lblExtIp);
			this.Controls.Add(this.cbLogging);
			this.Controls.Add(this.lblLogging);
			this.Controls.Add(this.lblInvalidPort);
			this.Controls.Add(this.lblTitle);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.tbPort);
			this.Controls.Add(this.tbUrl);
			this.Controls.Add(this.lblPort);
			this.Controls.Add(this.lblUrl);
			this.Name = "DalviVanSettings";
			this.Text = "DalviVanSettings";
			this.ResumeLayout(false);
			this.PerformLayout();
		
		}
	
	}
}
