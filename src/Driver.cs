using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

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
	/// The names above by kind, indexed by the numeric value of DriverType.
	/// </summary>
	private static string[]	 ClassNames = { ClassNameCompositeFilter, ClassNameControl, ClassNameDigitizerMouse, ClassNameMouseFilter };
	private static string[][] DevDescs = { new string[] { DevDescCompositeFilter }, new string[] { DevDescControl },
		new string[] { DevDescDigitizer, DevDescMouse }, new string[] { DevDescMouseFilter } };
	private static string[]	 InfFiles = { InfFileCompositeFilter, InfFileControl, InfFileDigitizerMouse, InfFileMouseFilter };

	private const uint SPDRP_DEVICEDESC = 0;
	private const uint SPDRP_HARDWAREID = 1;
	private const uint DIF_REMOVE = 5;
	private const uint DIF_REGISTERDEVICE = 0x19;
	private const uint DICD_GENERATE_ID = 1;
	private const uint SPOST_PATH = 1;
	private const uint SP_COPY_REPLACEONLY = 2;
	private const uint SUOI_FORCEDELETE = 1;
	private const int ERROR_FILE_NOT_FOUND = 2;
	private const uint CR_SUCCESS = 0;
	private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

	[StructLayout(LayoutKind.Sequential)]
	private struct SP_DEVINFO_DATA
	{
		public uint cbSize;
		public Guid ClassGuid;
		public uint DevInst;
		public IntPtr Reserved;
	}

	[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "SetupDiClassGuidsFromNameW")]
	private static extern bool SetupDiClassGuidsFromName(string className, [Out] Guid[] guids, uint size, out uint required);

	[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "SetupDiGetClassDevsW")]
	private static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, string enumerator, IntPtr hwndParent, uint flags);

	[DllImport("setupapi.dll", SetLastError = true)]
	private static extern IntPtr SetupDiCreateDeviceInfoList(ref Guid classGuid, IntPtr hwndParent);

	[DllImport("setupapi.dll", SetLastError = true)]
	private static extern bool SetupDiEnumDeviceInfo(IntPtr devs, uint index, ref SP_DEVINFO_DATA data);

	[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "SetupDiGetDeviceRegistryPropertyW")]
	private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr devs, ref SP_DEVINFO_DATA data, uint property,
		out uint regType, StringBuilder buffer, uint size, out uint required);

	[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "SetupDiSetDeviceRegistryPropertyW")]
	private static extern bool SetupDiSetDeviceRegistryProperty(IntPtr devs, ref SP_DEVINFO_DATA data, uint property, string buffer, uint size);

	[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "SetupDiCreateDeviceInfoW")]
	private static extern bool SetupDiCreateDeviceInfo(IntPtr devs, string deviceName, ref Guid classGuid, string description,
		IntPtr hwndParent, uint flags, ref SP_DEVINFO_DATA data);

	[DllImport("setupapi.dll", SetLastError = true)]
	private static extern bool SetupDiCallClassInstaller(uint installFunction, IntPtr devs, ref SP_DEVINFO_DATA data);

	[DllImport("setupapi.dll", SetLastError = true)]
	private static extern bool SetupDiDestroyDeviceInfoList(IntPtr devs);

	[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "SetupCopyOEMInfW")]
	private static extern bool SetupCopyOEMInf(string sourceInf, string mediaLocation, uint mediaType, uint copyStyle,
		StringBuilder destName, uint destNameSize, out uint required, IntPtr destNameComponent);

	[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "SetupUninstallOEMInfW")]
	private static extern bool SetupUninstallOEMInf(string infName, uint flags, IntPtr reserved);

	[DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, EntryPoint = "CM_Locate_DevNodeW")]
	private static extern uint CM_Locate_DevNode(out uint devInst, string deviceId, uint flags);

	[DllImport("cfgmgr32.dll")]
	private static extern uint CM_Reenumerate_DevNode(uint devInst, uint flags);

	/// <summary>
	/// True when the device tree holds any device of the kind, present or not.
	/// </summary>
	public bool IsDevicesExist(DriverType type)
	{
		return Devices(type, false) > 0;
	}

	/// <summary>
	/// Removes every device of the kind.
	/// </summary>
	public void RemoveDevices(DriverType type)
	{
		Devices(type, true);
	}

	/// <summary>
	/// True when the kind's INF file is in the driver store.
	/// </summary>
	public bool IsDriverInstalled(DriverType type)
	{
		return CopyOEMInf(type, SP_COPY_REPLACEONLY) != null;
	}

	/// <summary>
	/// Copies the kind's INF file, which lies beside the program, into the driver store.
	/// </summary>
	public void InstallDriver(DriverType type)
	{
		CopyOEMInf(type, 0);
	}

	/// <summary>
	/// Deletes the kind's INF file from the driver store, even while devices use it.
	/// </summary>
	public void UninstallDriver(DriverType type)
	{
		string oemInf = CopyOEMInf(type, SP_COPY_REPLACEONLY);
		if (oemInf != null && !SetupUninstallOEMInf(oemInf, SUOI_FORCEDELETE, IntPtr.Zero))
		{
			throw Error("SetupUninstallOEMInf(" + oemInf + ")", Marshal.GetLastWin32Error());
		}
	}

	/// <summary>
	/// Registers a new root-enumerated device of the kind's class, described as DevDescMouse,
	/// with hardwareId as its hardware id.
	/// </summary>
	public void AddRootEnumeratedDevice(DriverType type, string hardwareId)
	{
		Guid classGuid = ClassGuid(type);
		IntPtr devs = SetupDiCreateDeviceInfoList(ref classGuid, IntPtr.Zero);
		if (devs == INVALID_HANDLE_VALUE)
		{
			throw Error("SetupDiCreateDeviceInfoList", Marshal.GetLastWin32Error());
		}
		try
		{
			SP_DEVINFO_DATA data = new SP_DEVINFO_DATA();
			data.cbSize = (uint)Marshal.SizeOf(data);
			// A REG_MULTI_SZ list: the marshaller adds the second terminating null.
			string hardwareIds = hardwareId + "\0";
			if (!SetupDiCreateDeviceInfo(devs, ClassNames[(int)type], ref classGuid, DevDescMouse, IntPtr.Zero, DICD_GENERATE_ID, ref data))
			{
				throw Error("SetupDiCreateDeviceInfo", Marshal.GetLastWin32Error());
			}
			if (!SetupDiSetDeviceRegistryProperty(devs, ref data, SPDRP_HARDWAREID, hardwareIds, (uint)(hardwareIds.Length + 1) * 2))
			{
				throw Error("SetupDiSetDeviceRegistryProperty(" + hardwareId + ")", Marshal.GetLastWin32Error());
			}
			if (!SetupDiCallClassInstaller(DIF_REGISTERDEVICE, devs, ref data))
			{
				throw Error("SetupDiCallClassInstaller(DIF_REGISTERDEVICE)", Marshal.GetLastWin32Error());
			}
		}
		finally
		{
			SetupDiDestroyDeviceInfoList(devs);
		}
	}

	/// <summary>
	/// Has Plug and Play enumerate the whole device tree again from its root.
	/// </summary>
	public void Rescan()
	{
		uint devInst;
		uint cr = CM_Locate_DevNode(out devInst, null, 0);
		if (cr != CR_SUCCESS)
		{
			throw Error("CM_Locate_DevNode", (int)cr);
		}
		cr = CM_Reenumerate_DevNode(devInst, 0);
		if (cr != CR_SUCCESS)
		{
			throw Error("CM_Reenumerate_DevNode", (int)cr);
		}
	}

	/// <summary>
	/// The exception that callers show: errMsg names the failed call and its error code.
	/// </summary>
	private static DriverException Error(string call, int error)
	{
		DriverException de = new DriverException();
		de.errMsg = call + " failed with error " + error + ".";
		return de;
	}

	/// <summary>
	/// The device setup class GUID of the kind's class name.
	/// </summary>
	private static Guid ClassGuid(DriverType type)
	{
		Guid[] guids = new Guid[1];
		uint required;
		if (!SetupDiClassGuidsFromName(ClassNames[(int)type], guids, 1, out required))
		{
			throw Error("SetupDiClassGuidsFromName(" + ClassNames[(int)type] + ")", Marshal.GetLastWin32Error());
		}
		return guids[0];
	}

	/// <summary>
	/// Counts the devices of the kind's class whose description is one of the kind's, and
	/// removes each of them when remove is true.
	/// </summary>
	private static int Devices(DriverType type, bool remove)
	{
		Guid classGuid = ClassGuid(type);
		IntPtr devs = SetupDiGetClassDevs(ref classGuid, null, IntPtr.Zero, 0);
		if (devs == INVALID_HANDLE_VALUE)
		{
			throw Error("SetupDiGetClassDevs(" + ClassNames[(int)type] + ")", Marshal.GetLastWin32Error());
		}
		try
		{
			int count = 0;
			SP_DEVINFO_DATA data = new SP_DEVINFO_DATA();
			data.cbSize = (uint)Marshal.SizeOf(data);
			StringBuilder desc = new StringBuilder(256);
			uint regType, required;
			for (uint i = 0; SetupDiEnumDeviceInfo(devs, i, ref data); i++)
			{
				if (!SetupDiGetDeviceRegistryProperty(devs, ref data, SPDRP_DEVICEDESC, out regType, desc, (uint)desc.Capacity * 2, out required)
					|| Array.IndexOf(DevDescs[(int)type], desc.ToString()) < 0)
				{
					continue;
				}
				if (remove && !SetupDiCallClassInstaller(DIF_REMOVE, devs, ref data))
				{
					throw Error("SetupDiCallClassInstaller(DIF_REMOVE)", Marshal.GetLastWin32Error());
				}
				count++;
			}
			return count;
		}
		finally
		{
			SetupDiDestroyDeviceInfoList(devs);
		}
	}

	/// <summary>
	/// Copies the kind's INF file from the program's folder into the driver store and returns
	/// its oemNN.inf name there. With SP_COPY_REPLACEONLY only an INF already in the store is
	/// copied, and null means that it is not there.
	/// </summary>
	private static string CopyOEMInf(DriverType type, uint copyStyle)
	{
		string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, InfFiles[(int)type]);
		StringBuilder destName = new StringBuilder(260);
		uint required;
		if (SetupCopyOEMInf(path, null, SPOST_PATH, copyStyle, destName, (uint)destName.Capacity, out required, IntPtr.Zero))
		{
			string dest = destName.ToString();
			return dest.Substring(dest.LastIndexOf('\\') + 1);
		}
		int error = Marshal.GetLastWin32Error();
		if (copyStyle == SP_COPY_REPLACEONLY && error == ERROR_FILE_NOT_FOUND)
		{
			return null;
		}
		throw Error("SetupCopyOEMInf(" + path + ")", error);
	}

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
