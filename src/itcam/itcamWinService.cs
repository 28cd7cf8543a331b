using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;

namespace itcam
{
	/// <summary>
	/// Service whose start, stop and status scripts, and their log files, come from these path
	/// fields. Errors and warnings collect in err and warn before they are reported.
	/// </summary>
	public class itcamWinService : ServiceBase
	{
		public StringBuilder dirPath;

		public StringBuilder err;

		public StringBuilder warn;

		public string startScriptPath;

		public string stopScriptPath;

		public string statusScriptPath;

		public string statusScriptLogs;

		public string stopScriptLogs;

		public string startScriptLogs;

		public string rootDir;

		public string configFile;

		public bool startError;

		private EventLog eventLog1;

		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Disposes the designer container only on an explicit Dispose, then lets ServiceBase
		/// release its own resources.
		/// </summary>
		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		protected void writeEntry(string str1)
		{
			eventLog1.WriteEntry(str1);
		}

		/// <summary>
		/// Writes the two parts as one event log entry instead of two separate entries.
		/// </summary>
		protected void writeEntries(string str1, string str2)
		{
			StringBuilder stringBuilder = new StringBuilder(str1);
			stringBuilder.Append(str2);
			writeEntry(stringBuilder.ToString());
		}

		private void eventLog1_EntryWritten(object sender, EntryWrittenEventArgs e)
		{
		}
	}
}
