/*
 * The main window offers Install and Uninstall, and each one opens an Executer as a modal dialog.
 * An OK result comes only from a completed run and ends the process with code 0. Any other result
 * disposes the dialog and checks the system again, so Uninstall is enabled only while some device
 * or store INF of the four kinds remains. The constructor makes the same check and ends the
 * process with code 1 on a driver error.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;


namespace  BribeRen {

	/// <summary>
	/// Summary for Form1
	///
	/// WARNING: If you change the name of this class, you will need to change the
	///          'Resource File Name' property for the managed resource compiler tool
	///          associated with all .resx files this class depends on.  Otherwise,
	///          the designers will not be able to interact properly with localized
	///          resources associated with this form.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		public Form1()
		{
			InitializeComponent();
			try {
			if ( !IsDriversInstalled() ) {
				button2.Enabled = false;
			}
			} catch ( Driver.DriverException de ) {
				MessageBox.Show( de.errMsg, "BribeRen",
					  MessageBoxButtons.OK, MessageBoxIcon.Exclamation );
				 Environment.Exit (1);
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
		private System.Windows.Forms.Button  button1;
		private System.Windows.Forms.Button  button2;
		private System.Windows.Forms.PictureBox  pictureBox1;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components;

#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager  resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
			this.button1 = new System.Windows.Forms.Button();
			this.button2 = new System.Windows.Forms.Button();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.SuspendLayout();
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(75, 197);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(75, 23);
			this.button1.TabIndex = 0;
			this.button1.Text = "Install";
			this.button1.UseVisualStyleBackColor = true;
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// button2
			// 
			this.button2.Location = new System.Drawing.Point(220, 197);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(75, 23);
			this.button2.TabIndex = 1;
			this.button2.Text = "Uninstall";
			this.button2.UseVisualStyleBackColor = true;
			this.button2.Click += new System.EventHandler(this.button2_Click);
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
			this.pictureBox1.Location = new System.Drawing.Point(75, 62);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(220, 78);
			this.pictureBox1.TabIndex = 2;
			this.pictureBox1.TabStop = false;
			// 
			// Form1
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(384, 262);
			this.Controls.Add(this.pictureBox1);
			this.Controls.Add(this.button2);
			this.Controls.Add(this.button1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "Form1";
			this.Text = "BribeRen";
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.ResumeLayout(false);

		}
#endregion
		private void button1_Click(object  sender, System.EventArgs  e) {
			Executer ex = new Executer(true, false);
			// Cancel comes from a stopped run, so the system may be partly changed, and it is
			// checked again below.
			if ( ex.ShowDialog() == DialogResult.OK ){

					Environment.Exit (0);
			} else {
				ex.Dispose();
				 if ( IsDriversInstalled() ) {
					button2.Enabled = true;
				 } else {
					 button2.Enabled = false;
				 }
			}
		}
		private void button2_Click(object  sender, System.EventArgs  e) {
			  Executer ex = new Executer(false, false);

			  if ( ex.ShowDialog() == DialogResult.OK ){

					Environment.Exit (0);
			  } else {
				  ex.Dispose();
				  if ( IsDriversInstalled() ) {
					button2.Enabled = true;
				 } else {
					 button2.Enabled = false;
				 }
			 }			 
		}

		/// <summary>
		/// Checks devices before store INFs and returns at the first hit. For example, when only
		/// the MouseFilter INF remains, seven checks fail and the eighth returns true. Each
		/// IsDriverInstalled call copies the INF again over a copy already in the store.
		/// </summary>
		private bool IsDriversInstalled()
		{
			Driver drv = new Driver();

			if ( drv.IsDevicesExist ( Driver.DriverType.DriverTypeCompositeFilter )){ 
				return true;
			}
			if ( drv.IsDevicesExist ( Driver.DriverType.DriverTypeControl )){ 
				return true;
			}
			if ( drv.IsDevicesExist ( Driver.DriverType.DriverTypeDigitizerMouse )){ 
				return true;
			}
			if ( drv.IsDevicesExist ( Driver.DriverType.DriverTypeMouseFilter )){ 
				return true;
			}
			if ( drv.IsDriverInstalled ( Driver.DriverType.DriverTypeCompositeFilter )){ 
				return true;
			}

			if ( drv.IsDriverInstalled ( Driver.DriverType.DriverTypeControl )){ 
				return true;
			}
			if ( drv.IsDriverInstalled ( Driver.DriverType.DriverTypeDigitizerMouse )){ 
				return true;
			}
			if ( drv.IsDriverInstalled ( Driver.DriverType.DriverTypeMouseFilter )){ 
				return true;
			}
			return false;
		}
	}
}
