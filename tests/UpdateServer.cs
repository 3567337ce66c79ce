/*
 * Runs nginx, with its prefix in a fresh temporary folder and its config from the source tree, for
 * the tests in the "update server" collection. xUnit makes one instance for the whole collection
 * and disposes it when the collection is done. Tests write files under Updates and fetch them
 * through Url.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

// nginx from stubs/update-server over a temporary folder, for the tests that talk to the update server
public sealed class UpdateServer : IDisposable
{
	public const string Url = "http://127.0.0.1:8090/updates/";
	public readonly string Prefix = Temp.Folder();
	readonly Process nginx;

	public UpdateServer()
	{
		Directory.CreateDirectory(Updates);
		nginx = Process.Start(new ProcessStartInfo("nginx", "-p " + Prefix + "/ -c " + Path.Combine(Temp.Setting("Root"), "stubs/update-server/nginx.conf")) { UseShellExecute = false });
		// Polls every 100 ms and fails after 100 tries or as soon as nginx exits.
		for (int i = 0; !Listening(); i++) {
			Assert.True(i < 100 && !nginx.HasExited, "nginx did not start");
			Thread.Sleep(100);
		}
	}

	public string Updates => Path.Combine(Prefix, "www/updates");

	static bool Listening()
	{
		try {
			// The connection is opened only to prove the port accepts connections, and is closed
			// at once.
			using (new TcpClient("127.0.0.1", 8090))
				return true;
		} catch (SocketException) {
			return false;
		}
	}

	public void Dispose()
	{
		nginx.Kill();
		nginx.WaitForExit();
		// Deletes nginx's prefix folder along with everything the tests served from it.
		Directory.Delete(Prefix, true);
	}
}

[CollectionDefinition("update server")]
public class UpdateServerCollection : ICollectionFixture<UpdateServer>
{
}

static class Temp
{
	/// <summary>
	/// A new folder with a random name under the system temp path, returned as a full path.
	/// </summary>
	public static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

	/// <summary>
	/// First throws if the assembly has no metadata attribute with that key.
	/// </summary>
	public static string Setting(string key) => typeof(Temp).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;
}
