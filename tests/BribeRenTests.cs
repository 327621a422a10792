/*
 * Tests drive the program both by invoking its entry point with command-line arguments and by
 * using Driver, Executer and Form1 directly. The constructor gives each test its own store path
 * through the SETUPAPI_STORE environment variable, and Dispose deletes that file. Tests that show
 * a dialog run it on a background thread and join with a timeout, so a dialog that never closes
 * fails the test instead of hanging the run. Stores are seeded as semicolon-separated device
 * lines.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BribeRen {

	/// <summary>
	/// Runs on the stand-ins in stubs/, each test on a store file of its own, with the four INF
	/// files beside the program.
	/// </summary>
	public class BribeRenTests : IDisposable
	{
		private static readonly string[] InfFiles = { "ZalsaliaCompositeFilter.inf", "ZalsaliaControlFilter.inf",
			"ZalsaliaTouchPanel.inf", "ZalsaliaMouseFilter.inf" };
		/// <summary>
		/// Every DriverType value, so the loops cover all kinds without naming them.
		/// </summary>
		private static readonly Driver.DriverType[] Types = (Driver.DriverType[])Enum.GetValues(typeof(Driver.DriverType));

		/// <summary>
		/// The GUID keeps each test's store file separate from every other test's.
		/// </summary>
		private readonly string store = Path.Combine(Path.GetTempPath(), "setupapi-" + Guid.NewGuid() + ".txt");
		private readonly Driver driver = new Driver();

		public BribeRenTests()
		{
			// The variable is process-wide, so it is set again for each test before any Driver
			// call reads the store.
			Environment.SetEnvironmentVariable("SETUPAPI_STORE", store);
			foreach (string inf in InfFiles)
			{
				// The files are written empty; the last test shows that deleting one makes its
				// kind count as not installed and makes install throw.
				File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, inf), "");
			}
		}

		public void Dispose()
		{
			File.Delete(store);
		}

		private static int Start(params string[] args)
		{
			// Invoking the entry point runs Main as the command line would and returns its exit
			// code.
			return (int)typeof(Form1).Assembly.EntryPoint.Invoke(null, new object[] { args });
		}

		[Fact]
		public void SilentInstallThenUninstall()
		{
			Assert.Equal(0, Start("/install", "/silent"));
			foreach (Driver.DriverType type in Types)
			{
				Assert.True(driver.IsDriverInstalled(type));
			}
			Assert.True(driver.IsDevicesExist(Driver.DriverType.DriverTypeDigitizerMouse));

			Assert.Equal(0, Start("/uninstall", "/silent"));
			foreach (Driver.DriverType type in Types)
			{
				Assert.False(driver.IsDriverInstalled(type));
				Assert.False(driver.IsDevicesExist(type));
			}
		}

		[Fact]
		public void ProgressDialogClosesItselfWithOK()
		{
			int exitCode = -1;
			// Background so a stuck dialog cannot keep the test process alive after the 60-second
			// join gives up.
			Thread start = new Thread(() => exitCode = Start("/install"));
			start.IsBackground = true;
			start.Start();
			Assert.True(start.Join(60000), "The progress dialog did not close by itself.");
			Assert.Equal(0, exitCode);
			Assert.True(driver.IsDriverInstalled(Driver.DriverType.DriverTypeMouseFilter));
		}

		[Fact]
		public void ClosingTheProgressDialogWhileRunningCancelsIt()
		{
			DialogResult result = DialogResult.None;
			string text = null;
			Thread show = new Thread(() => {
				using (Executer ex = new Executer(true, false))
				{
					// Closing on Shown ends the dialog while work is still running, which should
					// yield Cancel.
					ex.Shown += (sender, e) => ex.Close();
					result = ex.ShowDialog();
					// The log text is read inside the using block, before the form is disposed.
					text = ex.Controls["textBox1"].Text;
				}
			});
			show.IsBackground = true;
			show.Start();
			Assert.True(show.Join(60000), "The progress dialog did not close.");
			Assert.Equal(DialogResult.Cancel, result);
			Assert.EndsWith("\tCancelled" + Environment.NewLine, text);
			Assert.False(driver.IsDevicesExist(Driver.DriverType.DriverTypeDigitizerMouse));
		}

		[Fact]
		public void UninstallIsEnabledOnlyWhenSomethingIsInstalled()
		{
			using (Form1 form = new Form1())
			{
				Assert.False(form.Controls["button2"].Enabled);
			}
			File.WriteAllText(store, "device;USB;Zalsalia Composite Filter;USB\\VID_0001\n");
			using (Form1 form = new Form1())
			{
				Assert.True(form.Controls["button2"].Enabled);
			}
		}

		[Fact]
		public void DevicesCountOnlyForTheirOwnKind()
		{
			// Worked case: removing the digitizer mouse kind drops A and C, both HIDClass, and
			// keeps B, whose class is Mouse, and D, the control filter.
			File.WriteAllText(store, "device;HIDClass;Zalsalia Digitizer;HID\\A\ndevice;Mouse;Zalsalia Mouse;HID\\B\n"
				+ "device;HIDClass;Zalsalia Mouse;HID\\C\ndevice;HIDClass;Zalsalia Control Filter;HID\\D\n");
			Assert.True(driver.IsDevicesExist(Driver.DriverType.DriverTypeControl));
			Assert.False(driver.IsDevicesExist(Driver.DriverType.DriverTypeMouseFilter));

			driver.RemoveDevices(Driver.DriverType.DriverTypeDigitizerMouse);
			Assert.Equal("device;Mouse;Zalsalia Mouse;HID\\B\ndevice;HIDClass;Zalsalia Control Filter;HID\\D\n", File.ReadAllText(store));
		}

		[Fact]
		public void MissingInfFileIsNotInstalledAndFailsToInstall()
		{
			File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZalsaliaControlFilter.inf"));
			Assert.False(driver.IsDriverInstalled(Driver.DriverType.DriverTypeControl));
			Driver.DriverException de = Assert.Throws<Driver.DriverException>(() => driver.InstallDriver(Driver.DriverType.DriverTypeControl));
			// errMsg names the INF file that was deleted.
			Assert.Contains("ZalsaliaControlFilter.inf", de.errMsg);
		}
	}
}
