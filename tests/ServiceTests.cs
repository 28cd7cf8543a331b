/*
 * Runs the itcamWinService start and stop handlers against shell scripts in a random temporary
 * root. A config file there names the root, the three scripts and their log files. The constructor
 * points the Mono event log at a local directory, so logged entries can be read as plain files,
 * and writes a stop script that all tests share. Tests check which logs each script writes, and
 * what the service records in err, warn and startError.
 */
using System;
using System.Diagnostics;
using System.IO;
using itcam;
using Xunit;

public class ServiceTests : IDisposable
{
	/// <summary>
	/// The subclass only makes the protected OnStart and OnStop callable from the tests.
	/// </summary>
	private class Service : itcamWinService
	{
		public void start()
		{
			OnStart(null);
		}

		public void stop()
		{
			OnStop();
		}
	}

	private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

	private Service service;

	public ServiceTests()
	{
		Directory.CreateDirectory(Path.Combine(root, "events"));
		Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(root, "events"));
		File.WriteAllText(Path.Combine(root, "itcamWinService.cfg"), "rootDir=" + root + "\nstartScriptPath=start.sh\n"
			+ "stopScriptPath=stop.sh\nstatusScriptPath=status.sh\nstartScriptLogs=start.log\n"
			+ "stopScriptLogs=stop.log\nstatusScriptLogs=status.log\n");
		service = new Service();
		// The config path must be set before start reads it.
		service.configFile = Path.Combine(root, "itcamWinService.cfg");
		script("stop.sh", "echo stopped");
	}

	public void Dispose()
	{
		Directory.Delete(root, true);
	}

	/// <summary>
	/// Adds a shebang and waits for chmod to finish, so the script is executable before the service
	/// runs it.
	/// </summary>
	private void script(string name, string body)
	{
		File.WriteAllText(Path.Combine(root, name), "#!/bin/sh\n" + body + "\n");
		Process.Start("chmod", "+x " + Path.Combine(root, name)).WaitForExit();
	}

	private string read(string name)
	{
		return File.ReadAllText(Path.Combine(root, name));
	}

	[Fact]
	public void runsTheStartAndStatusScriptsOnStartAndTheStopScriptOnStop()
	{
		script("start.sh", "pwd\necho started >&2");
		script("status.sh", "echo running");
		service.start();
		// The pwd output shows the start script runs in root, and the stderr line shows both
		// streams go to the start log.
		Assert.Contains(root + "\n", read("start.log"));
		Assert.Contains("started\n", read("start.log"));
		Assert.Equal("running\n", read("status.log"));
		// Starting must not run the stop script.
		Assert.False(File.Exists(Path.Combine(root, "stop.log")));
		service.stop();
		Assert.Equal("stopped\n", read("stop.log"));
		Assert.Equal("", service.err.ToString() + service.warn);
	}

	[Fact]
	public void missingStartScriptIsAnErrorAndNoStopScriptRuns()
	{
		// No start.sh is written in this test, so the start script is missing.
		service.start();
		Assert.True(service.startError);
		Assert.Contains(Path.Combine(root, "start.sh"), service.err.ToString());
		string entry = File.ReadAllText(Directory.GetFiles(Path.Combine(root, "events"), "*.log", SearchOption.AllDirectories)[0]);
		Assert.Contains(Path.Combine(root, "start.sh"), entry);
		// After a failed start, stopping runs no stop script.
		service.stop();
		Assert.False(File.Exists(Path.Combine(root, "stop.log")));
	}

	[Fact]
	public void failedStatusScriptIsAWarningAndFailedStartScriptAnError()
	{
		script("start.sh", "true");
		script("status.sh", "exit 3");
		service.start();
		Assert.False(service.startError);
		Assert.Contains("status.sh exited with code 3", service.warn.ToString());
		// The same instance is started again, this time with a start script that fails.
		script("start.sh", "exit 1");
		service.start();
		Assert.True(service.startError);
		Assert.Contains("start.sh exited with code 1", service.err.ToString());
	}
}
