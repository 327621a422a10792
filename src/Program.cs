using System;
using System.Windows.Forms;

namespace BribeRen {

	static class Program
	{
		/// <summary>
		/// With no argument the main window starts. /install or /uninstall runs the progress
		/// dialog, which closes itself when done; /silent after either runs it without a window.
		/// The exit code is 0 when the run ends with OK, 1 otherwise.
		/// </summary>
		[STAThread]
		static int Main(string[] args)
		{
			if ( args.Length == 0 ) {
				Application.Run(new Form1());
				return 0;
			}
			bool isInstall = args[0] == "/install";
			if ( !isInstall && args[0] != "/uninstall" ) {
				return 1;
			}
			Executer ex = new Executer(isInstall, true);
			if ( args.Length > 1 && args[1] == "/silent" ) {
				ex.Executer_Silent();
				return 0;
			}
			return ex.ShowDialog() == DialogResult.OK ? 0 : 1;
		}
	}
}
