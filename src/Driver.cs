using System;
using System.ComponentModel;

namespace BribeRen {

public class Driver: System.ComponentModel.Component
{
	/// <summary>
	/// The four driver kinds that every install, remove and check call takes. The numeric values
	/// are fixed explicitly.
	/// </summary>
	public enum DriverType {
		DriverTypeCompositeFilter = 0,
		DriverTypeControl = 1,
		DriverTypeDigitizerMouse = 2,
		DriverTypeMouseFilter = 3,
	}
		
	/// <summary>
	/// Callers show errMsg in a message box and then end the process with exit code 1.
	/// </summary>
	public class DriverException: Exception
	{
		public string errMsg;

		public DriverException()
		{
		}
	}

	/// <summary>
	/// Joining the container means this component is disposed along with it.
	/// </summary>
	public Driver(System.ComponentModel.IContainer container)
	{
		container.Add(this);
		InitializeComponent();
	}

	public Driver()
	{	
		InitializeComponent();
	}


	private static string	 ClassNameCompositeFilter = "USB";
	private static string	 ClassNameControl = "HIDClass";
	private static string	 ClassNameDigitizerMouse = "HIDClass";
	private static string	 ClassNameMouseFilter = "Mouse";
	private static string	 DevDescCompositeFilter = "Zalsalia Composite Filter";
	private static string	 DevDescControl = "Zalsalia Control Filter";
	private static string	 DevDescDigitizer = "Zalsalia Digitizer";
	private static string	 DevDescMouse = "Zalsalia Mouse";
	private static string	 DevDescMouseFilter = "Zalsalia Mouse Filter";
	private static string	 InfFileCompositeFilter = "ZalsaliaCompositeFilter.inf";
	private static string	 InfFileControl = "ZalsaliaControlFilter.inf";
	private static string	 InfFileDigitizerMouse = "ZalsaliaTouchPanel.inf";
	private static string	 InfFileMouseFilter = "ZalsaliaMouseFilter.inf";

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
		this.components = new System.ComponentModel.Container();
	}
#endregion

	/// <summary>
	/// Clean up any resources being used (dispose-method).
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		// Owned components are released only on an explicit Dispose, not from the finalizer.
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
