/*
 * Runs one install or uninstall of the four driver kinds on a worker thread, while the form shows
 * progress lines and a marquee bar. The worker sends each line through Invoke, so PrintMessage and
 * Result always run on the UI thread. An install first runs the whole uninstall sequence, then
 * creates the virtual device, copies the four INF files into the driver store and rescans.
 * Cancelling only sets a flag, and the worker stops at its next progress line. Executer_Silent
 * takes the same path with no output and blocks until the worker ends.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.Runtime.InteropServices;

namespace BribeRen {
	/// <summary>
	/// Summary for Executer
	///
	/// WARNING: If you change the name of this class, you will need to change the
	///          'Resource File Name' property for the managed resource compiler tool
	///          associated with all .resx files this class depends on.  Otherwise,
	///          the designers will not be able to interact properly with localized
	///          resources associated with this form.
	/// </summary>
	public class Executer : System.Windows.Forms.Form
	{
		/// <summary>
		/// The Win32 button-click message; Result posts it to button1 when the run was started from
		/// the command line.
		/// </summary>
		private const uint BM_CLICK = 245;

		[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "PostMessageW")]
		private static extern bool PostMessage(IntPtr hWnd, uint msg, UIntPtr wParam, IntPtr lParam);

		/// <summary>
		/// One Driver is shared by the worker thread and created before any run starts.
		/// </summary>
		private Driver driver;

		/// <summary>
		/// True runs InstallThread and false runs UninstallThread; UninstallThread also reads it to
		/// skip its success report when it is called as the first step of an install.
		/// </summary>
		private bool boolInstall;
		private bool boolArg;
		/// <summary>
		/// Set by Result, or by PrintMessage on cancel; until then button1 means cancel and closing
		/// the window is refused.
		/// </summary>
		private bool isCompleted;
		/// <summary>
		/// Written on the UI thread by button1_Click and read by the worker in InvokePrintMessage.
		/// </summary>
		private bool isCancelling;
		/// <summary>
		/// Set only when Executer_Shown receives two nulls, which happens only on the
		/// Executer_Silent path.
		/// </summary>
		private bool isSilent;

		public Executer(bool isInstall, bool isArg )
		{
			InitializeComponent();

			boolInstall = isInstall;
			boolArg = isArg;
			driver = new Driver();

			// Kept as delegates so the worker thread can hand them to Control.Invoke.
			printMessage = new PrintMessageCb(this.PrintMessage);
			result = new ResultCb(this.Result);

		}

		private System.Windows.Forms.ProgressBar progressBar1;
		private System.Windows.Forms.TextBox textBox1;
		private System.Windows.Forms.Button button1;

		private delegate void PrintMessageCb(string msg, bool isCancelled);
		private delegate void ResultCb(bool isSuccess);

		private PrintMessageCb printMessage;
		private ResultCb result;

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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Executer));
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.button1 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// progressBar1
			// 
			this.progressBar1.Location = new System.Drawing.Point(45, 28);
			this.progressBar1.MarqueeAnimationSpeed = 50;
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(495, 23);
			this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
			this.progressBar1.TabIndex = 0;
			// 
			// textBox1
			// 
			this.textBox1.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 
				((byte)(0)));
			this.textBox1.Location = new System.Drawing.Point(45, 85);
			this.textBox1.Multiline = true;
			this.textBox1.Name = "textBox1";
			this.textBox1.ReadOnly = true;
			this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.textBox1.Size = new System.Drawing.Size(495, 304);
			this.textBox1.TabIndex = 1;
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(264, 410);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(75, 23);
			this.button1.TabIndex = 2;
			this.button1.Text = "OK";
			this.button1.UseVisualStyleBackColor = true;
			this.button1.Visible = false;
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// Executer
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(584, 462);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.textBox1);
			this.Controls.Add(this.progressBar1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "Executer";
			this.Shown += new System.EventHandler(this.Executer_Shown);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Executer_FormClosing);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
#endregion

		/// <summary>
		/// Called only on the worker. Invoke blocks until the UI thread has appended the line. Once
		/// isCancelling is set, the line is replaced by "Cancelled" and the worker ends, so a
		/// driver step already running finishes before the run stops. In silent mode nothing is
		/// sent and cancelling is never checked.
		/// </summary>
		private void InvokePrintMessage(string msg)
		{
			if(! isSilent)
			{
				if (isCancelling){
					this.Invoke(printMessage, msg, true);
					// ThreadAbortException is not a DriverException, so the catch blocks in
					// InstallThread and UninstallThread do not handle it, and no later step runs.
					Thread.CurrentThread.Abort();		//kill thread
				} else {
					this.Invoke(printMessage, msg, false);
				}
				
			}
		}

		/// <summary>
		/// Clears every existing device and INF first. The root device gets the DevDescMouse
		/// description, which is in the DigitizerMouse description list, so a later
		/// IsDevicesExist(DriverTypeDigitizerMouse) finds it. The final Rescan lets Plug and Play
		/// bind the new device to the copied INFs.
		/// </summary>
		private void InstallThread()
		{
			try {
				// Because boolInstall is true, this returns without the uninstall success lines,
				// and its own catch ends the process on a driver error.
				UninstallThread();
				InvokePrintMessage("");

				InvokePrintMessage("Installing the drivers:");
				InvokePrintMessage("=======================");

				InvokePrintMessage("\t- Creating virtual mouse device...");
				driver.AddRootEnumeratedDevice( Driver.DriverType.DriverTypeDigitizerMouse , "ROOT\\ZalsaliaMouse" );
				InvokePrintMessage("\t\tdone");

				InvokePrintMessage("\t- Installing \"CompositeFilter\" driver...");
				driver.InstallDriver(Driver.DriverType.DriverTypeCompositeFilter );
				InvokePrintMessage("\t\tdone");

				InvokePrintMessage("\t- Installing \"Control\" driver...");
				driver.InstallDriver(Driver.DriverType.DriverTypeControl );
				InvokePrintMessage("\t\tdone");

				InvokePrintMessage("\t- Installing \"Digitizer/Mouse\" driver...");
				driver.InstallDriver(Driver.DriverType.DriverTypeDigitizerMouse );
				InvokePrintMessage("\t\tdone");

				InvokePrintMessage("\t- Installing \"MouseFilter\" driver...");
				driver.InstallDriver(Driver.DriverType.DriverTypeMouseFilter );
				InvokePrintMessage("\t\tdone");

				InvokePrintMessage("\t- Refreshing devices...");
				driver.Rescan();
				InvokePrintMessage("\t\tdone");
				

				InvokePrintMessage("");
				InvokePrintMessage("");
				InvokePrintMessage("---- Installation is successful. ----");
				// In silent mode no Result is invoked, and the joining thread simply returns.
				if (! isSilent)
					this.Invoke(result, true);


			} catch ( Driver.DriverException de ) {
				// Shown from the worker thread; the exit ends the whole process, including this
				// dialog and Form1.
				MessageBox.Show( de.errMsg, "BribeRen",
					MessageBoxButtons.OK, MessageBoxIcon.Exclamation );
				Environment.Exit (1);
			}
		}

		/// <summary>
		/// Removes devices first and then store INFs, each in the order MouseFilter,
		/// Digitizer/Mouse, Control, CompositeFilter. Each kind is enumerated once to test for it
		/// and once more to remove it.
		/// </summary>
		private void UninstallThread()
		{
			int flag = 0;

			try {

				InvokePrintMessage("Checking the existing devices:");
				InvokePrintMessage("==============================");
				if ( driver.IsDevicesExist ( Driver.DriverType.DriverTypeMouseFilter ) ){
					InvokePrintMessage("\t- \"MouseFilter\" device(s) found, removing...");
					driver.RemoveDevices( Driver.DriverType.DriverTypeMouseFilter );
					InvokePrintMessage("\t\tdone");
					flag=1;
				} else {
					InvokePrintMessage("\t- No \"MouseFilter\" device found.");
				}

				if ( driver.IsDevicesExist ( Driver.DriverType.DriverTypeDigitizerMouse ) ){
					InvokePrintMessage("\t- \"Digitizer/Mouse\" device(s) found, removing...");
					driver.RemoveDevices( Driver.DriverType.DriverTypeDigitizerMouse );
					InvokePrintMessage("\t\tdone");
					flag=1;
				} else {
					InvokePrintMessage("\t- No \"Digitizer/Mouse\" device found.");
				}

				if ( driver.IsDevicesExist ( Driver.DriverType.DriverTypeControl) ){
					InvokePrintMessage("\t- \"Control\" device(s) found, removing...");
					driver.RemoveDevices( Driver.DriverType.DriverTypeControl );
					InvokePrintMessage("\t\tdone");	
					flag=1;
				}else {
					InvokePrintMessage("\t- No \"Control\" device found.");
				}
				if ( driver.IsDevicesExist ( Driver.DriverType.DriverTypeCompositeFilter ) ){
					InvokePrintMessage("\t- \"CompositeFilter\" device(s) found, removing...");
					driver.RemoveDevices( Driver.DriverType.DriverTypeCompositeFilter );
					InvokePrintMessage("\t\tdone");	
					flag=1;
				} else {
					InvokePrintMessage("\t- No \"CompositeFilter\" device found.");
				}

				InvokePrintMessage("");

				InvokePrintMessage("Checking the existing drivers:");
				InvokePrintMessage("==============================");
				if ( driver.IsDriverInstalled ( Driver.DriverType.DriverTypeMouseFilter ) ){
					InvokePrintMessage("\t- \"MouseFilter\" driver found, removing...");
					driver.UninstallDriver( Driver.DriverType.DriverTypeMouseFilter );
					InvokePrintMessage("\t\tdone");
					flag=1;
				} else {
					InvokePrintMessage("\t- No \"MouseFilter\" driver found.");
				}

				if ( driver.IsDriverInstalled ( Driver.DriverType.DriverTypeDigitizerMouse ) ){
					InvokePrintMessage("\t- \"Digitizer/Mouse\" driver found, removing...");
					driver.UninstallDriver( Driver.DriverType.DriverTypeDigitizerMouse );
					InvokePrintMessage("\t\tdone");
					flag=1;
				} else {
					InvokePrintMessage("\t- No \"Digitizer/Mouse\" driver found.");
				}

				if ( driver.IsDriverInstalled ( Driver.DriverType.DriverTypeControl ) ){
					InvokePrintMessage("\t- \"Control\" driver found, removing...");
					driver.UninstallDriver( Driver.DriverType.DriverTypeControl );
					InvokePrintMessage("\t\tdone");
					flag=1;

				}else {
					InvokePrintMessage("\t- No \"Control\" driver found.");
				}

				if ( driver.IsDriverInstalled ( Driver.DriverType.DriverTypeCompositeFilter ) ){
					InvokePrintMessage("\t- \"CompositeFilter\" driver found, removing...");
					driver.UninstallDriver( Driver.DriverType.DriverTypeCompositeFilter );
					InvokePrintMessage("\t\tdone");
					flag=1;
				} else {
					InvokePrintMessage("\t- No \"CompositeFilter\" driver found.");
				}
				// For example, on a clean system all eight checks fail, flag stays 0 and no rescan
				// is made.
				if( flag != 0 ) {
					InvokePrintMessage("\t- Refreshing devices...");
					driver.Rescan();
					InvokePrintMessage("\t\tdone");
				}
				

				if( ! boolInstall ) {
					InvokePrintMessage("");
					InvokePrintMessage("");
					InvokePrintMessage("---- Uninstallation is successful. ----");
					if (! isSilent)
						this.Invoke(result, true);
				}

				
				
			} catch ( Driver.DriverException de ) {
				MessageBox.Show( de.errMsg, "BribeRen",
					MessageBoxButtons.OK, MessageBoxIcon.Exclamation );
				Environment.Exit (1);
			}
		}

		/// <summary>
		/// Runs on the UI thread. Setting DialogResult to Cancel closes the modal dialog, and Form1
		/// then re-checks the driver state.
		/// The worker stops right after this, so the run counts as completed and the dialog may close.
		/// </summary>
		private void PrintMessage( string msg , bool isCancelled)
		{
			if (isCancelling && isCancelled ){
				this.isCompleted = true;
				// The text of the step that was about to start is dropped, and only this word is
				// shown.
				this.textBox1.AppendText( "\tCancelled" + Environment.NewLine );
				this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			}else
				this.textBox1.AppendText( msg + Environment.NewLine );
		}

		/// <summary>
		/// Stops the marquee and marks the run completed, so button1, now visible, returns OK and
		/// closing the window is no longer refused.
		/// </summary>
		private void Result( bool isSuccess)
		{
			this.progressBar1.Style = ProgressBarStyle.Blocks;
			this.isCompleted = true;
			this.button1.Visible = true;

			// Started from the command line: the click is posted rather than made directly, so it is
			// handled from the message queue after Result returns, and the dialog closes with OK.
			if(boolArg)		//Started from the command line
				PostMessage( button1.Handle ,BM_CLICK ,UIntPtr.Zero ,IntPtr.Zero );
		}

		/// <summary>
		/// In the interactive case this returns at once, so the Shown handler does not hold the UI
		/// thread that the worker's Invoke calls need.
		/// </summary>
		private void Install()
		{

			  Thread oThread = new Thread( new ThreadStart(this.InstallThread) );
			  oThread.Start();  
			  // Joined only in silent mode, where the worker makes no Invoke calls. Joining on the
			  // UI thread while the worker invokes would block both threads.
			  if(isSilent)
			  oThread.Join();
		}

		private void Uninstall()
		{
			Thread oThread = new Thread( new ThreadStart(this.UninstallThread) );
			oThread.Start();  
			if(isSilent)
			  oThread.Join();
		}

		
		/// <summary>
		/// The real Shown event always passes a sender, so two nulls mark the call from
		/// Executer_SilentThread.
		/// </summary>
		private void Executer_Shown(object sender, System.EventArgs e) {
			if( sender == null && e == null)
				isSilent = true;

			if(boolInstall){
				this.Text = "BribeRen - Install";
				Install();
			} else {
				this.Text = "BribeRen - Uninstall";
				Uninstall();
			}

		}

		/// <summary>
		/// Before completion this only sets the flag, and the worker notices it at its next
		/// progress line. After completion, OK closes the dialog and Form1 exits the process.
		/// </summary>
		private void button1_Click(object sender, System.EventArgs e) {

			if( isCompleted ){
				this.DialogResult = System.Windows.Forms.DialogResult.OK;
			}else {
				this.textBox1.AppendText( ""   + Environment.NewLine);
				this.textBox1.AppendText( ""   + Environment.NewLine);
				this.textBox1.AppendText( "Cancelling..." + Environment.NewLine );
				isCancelling = true;
			}
		}

		/// <summary>
		/// Closing the window before the run is completed cancels it as button1 does, and the
		/// dialog closes once the worker has stopped, so the worker never invokes on a closed form.
		/// </summary>
		private void Executer_FormClosing(object sender, FormClosingEventArgs e) {
			if( ! isCompleted ){
				e.Cancel = true;
				// A second close while cancelling does not append another "Cancelling..." block.
				if( ! isCancelling )
					button1_Click(sender, e);
			}
		}

		private void Executer_SilentThread()
		{
			this.Executer_Shown (null , null);

		}
		/// <summary>
		/// Runs the operation chosen in the constructor without showing the form. It returns after
		/// the worker ends; a driver error ends the process with code 1 instead.
		/// </summary>
		public void Executer_Silent()
		{
			Thread oThread = new Thread( new ThreadStart(this.Executer_SilentThread) );
			oThread.Start();  
			oThread.Join();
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
	}
}
