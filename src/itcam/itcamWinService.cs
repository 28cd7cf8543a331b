using System;
using System.Diagnostics;
using System.IO;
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

		public itcamWinService()
		{
			InitializeComponent();
			err = new StringBuilder();
			warn = new StringBuilder();
			dirPath = new StringBuilder(Path.GetDirectoryName(typeof(itcamWinService).Assembly.Location));
			configFile = Path.Combine(dirPath.ToString(), "itcamWinService.cfg");
		}

		private void InitializeComponent()
		{
			eventLog1 = new EventLog();
			eventLog1.Log = "Application";
			eventLog1.Source = "itcamWinService";
			eventLog1.EntryWritten += new EntryWrittenEventHandler(eventLog1_EntryWritten);
			ServiceName = "itcamWinService";
		}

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

		/// <summary>
		/// Runs the start script, then the status script. A missing configuration or script, or a
		/// failed start script, is an error that sets startError; a failed status script is a warning.
		/// </summary>
		protected override void OnStart(string[] args)
		{
			err.Length = 0;
			warn.Length = 0;
			startError = false;
			try
			{
				readConfiguration();
				int exitCode = runScript(startScriptPath, startScriptLogs);
				if (exitCode != 0)
				{
					throw new Exception("Start script " + startScriptPath + " exited with code " + exitCode);
				}
				exitCode = runScript(statusScriptPath, statusScriptLogs);
				if (exitCode != 0)
				{
					warn.AppendLine("Status script " + statusScriptPath + " exited with code " + exitCode);
				}
			}
			catch (Exception e)
			{
				err.AppendLine(e.Message);
				startError = true;
			}
			writeCollected();
		}

		/// <summary>
		/// Runs the stop script, unless the start failed.
		/// </summary>
		protected override void OnStop()
		{
			err.Length = 0;
			warn.Length = 0;
			if (!startError)
			{
				try
				{
					int exitCode = runScript(stopScriptPath, stopScriptLogs);
					if (exitCode != 0)
					{
						warn.AppendLine("Stop script " + stopScriptPath + " exited with code " + exitCode);
					}
				}
				catch (Exception e)
				{
					err.AppendLine(e.Message);
				}
			}
			writeCollected();
		}

		/// <summary>
		/// Reads the name=value lines of configFile into the fields of the same names. A relative
		/// script or log path is taken under rootDir.
		/// </summary>
		private void readConfiguration()
		{
			foreach (string line in File.ReadAllLines(configFile))
			{
				int equals = line.IndexOf('=');
				string value = line.Substring(equals + 1).Trim();
				switch (equals < 0 ? "" : line.Substring(0, equals).Trim())
				{
					case "rootDir": rootDir = value; break;
					case "startScriptPath": startScriptPath = value; break;
					case "stopScriptPath": stopScriptPath = value; break;
					case "statusScriptPath": statusScriptPath = value; break;
					case "startScriptLogs": startScriptLogs = value; break;
					case "stopScriptLogs": stopScriptLogs = value; break;
					case "statusScriptLogs": statusScriptLogs = value; break;
				}
			}
			startScriptPath = Path.Combine(rootDir, startScriptPath);
			stopScriptPath = Path.Combine(rootDir, stopScriptPath);
			statusScriptPath = Path.Combine(rootDir, statusScriptPath);
			startScriptLogs = Path.Combine(rootDir, startScriptLogs);
			stopScriptLogs = Path.Combine(rootDir, stopScriptLogs);
			statusScriptLogs = Path.Combine(rootDir, statusScriptLogs);
		}

		/// <summary>
		/// Runs a script with rootDir as its working folder and writes what it prints, output and
		/// errors, to logPath. Returns the script's exit code.
		/// </summary>
		private int runScript(string scriptPath, string logPath)
		{
			if (!File.Exists(scriptPath))
			{
				throw new FileNotFoundException("Script not found: " + scriptPath);
			}
			using (StreamWriter log = new StreamWriter(logPath))
			using (Process process = new Process())
			{
				process.StartInfo.FileName = scriptPath;
				process.StartInfo.WorkingDirectory = rootDir;
				process.StartInfo.UseShellExecute = false;
				process.StartInfo.RedirectStandardOutput = true;
				process.StartInfo.RedirectStandardError = true;
				DataReceivedEventHandler write = delegate(object sender, DataReceivedEventArgs e)
				{
					lock (log)
					{
						if (e.Data != null)
						{
							log.WriteLine(e.Data);
						}
					}
				};
				process.OutputDataReceived += write;
				process.ErrorDataReceived += write;
				process.Start();
				process.BeginOutputReadLine();
				process.BeginErrorReadLine();
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		/// <summary>
		/// Writes what collected in err, and what collected in warn, each as one event log entry.
		/// </summary>
		private void writeCollected()
		{
			if (err.Length > 0)
			{
				writeEntries("itcamWinService errors:\n", err.ToString());
			}
			if (warn.Length > 0)
			{
				writeEntries("itcamWinService warnings:\n", warn.ToString());
			}
		}
	}
}
