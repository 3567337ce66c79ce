/*
 * Runs the built launcher under mono on a fresh copy of its bundle, types lines to its standard
 * input, and checks its exit code, its output and the files it leaves behind. Contents makes the
 * copy and can point version.txt at a given update url. Run starts the launcher and writes the
 * whole input at once. It then closes standard input, reads all output and waits up to a minute
 * for the launcher to exit. The tests cover a short key, a key the server has no folder for, and a
 * server that cannot be reached.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Mono.Unix.Native;
using Xunit;

// The built launcher, run under mono on a copy of its bundle, typed to on its standard input
[Collection("update server")]
public class LauncherTests
{
	/// <summary>
	/// Typed as the key line, and expected back word for word in key.dat.
	/// </summary>
	const string Key = "0123456789abcdef0123";

	// The update server runs while these tests do
	public LauncherTests(UpdateServer server)
	{
	}

	// A copy of the bundle, its version.txt pointing at url: its Contents folder
	static string Contents(string url)
	{
		string folder = Temp.Folder();
		// The copy runs as a separate cp process and is awaited, so the bundle is complete before
		// version.txt is overwritten.
		Process.Start("cp", "-r " + Temp.Setting("Bundle") + " " + folder).WaitForExit();
		string contents = Path.Combine(folder, "UniversimLauncher.app/Contents");
		// With a null url, the bundle's own version.txt is left as it is.
		if (url != null)
			File.WriteAllText(Path.Combine(contents, "version.txt"), "version = none\nurl = " + url + "\n");
		return contents;
	}

	static (int code, string output) Run(string contents, string input)
	{
		var start = new ProcessStartInfo("mono", Path.Combine(contents, "MonoBundle/UniversimLauncher.exe")) {
			UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
		};
		using (Process launcher = Process.Start(start)) {
			launcher.StandardInput.Write(input);
			// Closing standard input ends the input, so a launcher asking for more lines reads end
			// of stream instead of waiting forever.
			launcher.StandardInput.Close();
			// Output is read to its end before WaitForExit, so a full output pipe cannot block the
			// launcher while the test waits on it.
			string output = launcher.StandardOutput.ReadToEnd();
			Assert.True(launcher.WaitForExit(60000));
			return (launcher.ExitCode, output);
		}
	}

	[Fact]
	public void ShortKeyEndsIt()
	{
		string contents = Contents(null);
		var run = Run(contents, "too short\n");

		Assert.Equal(42, run.code);
		Assert.Contains("you can not continue without game key", run.output);
		// The rejected key is not saved.
		Assert.False(File.Exists(Path.Combine(contents, "key.dat")));
	}

	[Fact]
	public void UpdateServerRefusesAKeyItHasNoFolderFor()
	{
		string contents = Contents(UpdateServer.Url);
		var run = Run(contents, Key + "\n");

		Assert.Equal(1, run.code);
		Assert.Contains("Fatal error", run.output);
		Assert.Contains("(404) Not Found", run.output);
		// The key stays saved even though the update fails.
		Assert.Equal(Key, File.ReadAllText(Path.Combine(contents, "key.dat")));
	}

	[Fact]
	public void StartsAnOutdatedGameWhenTheServerIsUnreachable()
	{
		// Port 0 makes the system choose a free loopback port. Stopping the listener right away
		// leaves nothing there, so the launcher's connection is refused.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		string contents = Contents("http://127.0.0.1:" + port + "/updates/");
		File.WriteAllText(Path.Combine(contents, "saferun"), "");
		string game = Path.Combine(contents, "The Universim.app/Contents/MacOS/The Universim");
		Directory.CreateDirectory(Path.GetDirectoryName(game));
		// The game is a script that touches a file named after itself plus ".started", so the test
		// can tell it was launched.
		File.WriteAllText(game, "#!/bin/sh\ntouch \"$0.started\"\n");
		Syscall.chmod(game, FilePermissions.ACCESSPERMS);

		var run = Run(contents, Key + "\nSTART\n");

		Assert.Equal(0, run.code);
		Assert.Contains("verInfoLabel: May be outdated!", run.output);
		// The game may start after the launcher has exited, so this polls 100 times at 100 ms,
		// about ten seconds in all.
		for (int i = 0; i < 100 && !File.Exists(game + ".started"); i++)
			Thread.Sleep(100);
		Assert.True(File.Exists(game + ".started"));
	}
}
