/*
 * Runs Module.Main with the -install and -uninstall options against a service database file whose
 * path the constructor puts in SCM_DATABASE. It checks the exit codes, the tab-separated record in
 * that file, and the console messages for repeated calls and for an unknown option.
 */
using System;
using System.IO;
using Xunit;

public class InstallTests : IDisposable
{
	private readonly string database = Path.GetTempFileName();
	private readonly StringWriter output = new StringWriter();

	public InstallTests()
	{
		// GetTempFileName creates the file, so it is deleted to make every test start with no
		// database.
		File.Delete(database);
		Environment.SetEnvironmentVariable("SCM_DATABASE", database);
		// Output and error share one writer, so a single Contains finds any message.
		Console.SetOut(output);
		Console.SetError(output);
	}

	public void Dispose()
	{
		File.Delete(database);
	}

	[Fact]
	public void installsAndUninstallsTheService()
	{
		Assert.Equal(0, Module.Main(new[] { "-install" }));
		string path = typeof(Module).Assembly.Location;
		Assert.Equal("itcamWinService\titcamWinService\t" + path + "\t16\t3\n", File.ReadAllText(database));
		// The upper-case option is expected to work, so option matching must ignore case.
		Assert.Equal(0, Module.Main(new[] { "-UNINSTALL" }));
		Assert.Equal("", File.ReadAllText(database));
		Assert.Contains("itcamWinService uninstalled.", output.ToString());
	}

	[Fact]
	public void reportsTheErrorOfAFailedCallAndTheUsage()
	{
		Assert.Equal(0, Module.Main(new[] { "-install" }));
		Assert.Equal(1, Module.Main(new[] { "-install" }));
		Assert.Contains("-install failed with error 1073", output.ToString());
		Assert.Equal(0, Module.Main(new[] { "-uninstall" }));
		Assert.Equal(1, Module.Main(new[] { "-uninstall" }));
		Assert.Contains("-uninstall failed with error 1060", output.ToString());
		Assert.Equal(1, Module.Main(new[] { "-start" }));
		Assert.Contains("Usage:", output.ToString());
	}
}
