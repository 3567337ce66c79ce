/*
 * Tests making patch data and applying it over HTTP from the shared nginx server. Each test writes
 * into its own folder under server.Updates: 1, 2 or v. One test checks the files that patch making
 * writes. Another replays the launcher's update loop on a damaged install, then checks the
 * restored bytes and execute bit. It also corrupts a served block hash and expects patching to
 * throw. The last test checks how version.txt is parsed and what a missing tree file gives.
 */
using System;
using System.IO;
using ellania.mellaro;
using Mono.Unix;
using Mono.Unix.Native;
using Xunit;

[Collection("update server")]
public class MellaRoTests
{
	/// <summary>
	/// Relative path of each file MakeBuild writes; the tests compare against this list.
	/// </summary>
	static readonly string[] Files = { "big.bin", "sub dir/notes.txt", "run.sh" };
	readonly UpdateServer server;

	public MellaRoTests(UpdateServer server)
	{
		this.server = server;
	}

	// A small game build: a file of four blocks, a file in a folder whose name has a space, an executable script
	static string MakeBuild()
	{
		string build = Temp.Folder() + "/";
		byte[] big = new byte[200000];
		// A fixed seed gives the same 200000 bytes on every run.
		new Random(1).NextBytes(big);
		File.WriteAllBytes(build + "big.bin", big);
		Directory.CreateDirectory(build + "sub dir");
		File.WriteAllText(build + "sub dir/notes.txt", "notes");
		File.WriteAllText(build + "run.sh", "#!/bin/sh\necho run\n");
		Syscall.chmod(build + "run.sh", FilePermissions.ACCESSPERMS);
		return build;
	}

	[Fact]
	public void PatchDataHoldsTheTreeAndEachFilesBlocks()
	{
		string patch = server.Updates + "/1/";
		new MellaRo().CreateFilesTreeHash(MakeBuild(), patch);

		Assert.True(File.Exists(patch + "main.dqpthd"));
		foreach (string f in Files) {
			Assert.True(File.Exists(patch + f + ".dqphdb"), f);
			Assert.True(File.Exists(patch + f + ".dqpgzc"), f);
		}
	}

	[Fact]
	public void UpdatesAnInstallToTheServedBuild()
	{
		string build = MakeBuild();
		new MellaRo().CreateFilesTreeHash(build, server.Updates + "/2/");
		string install = Temp.Folder() + "/";
		byte[] big = File.ReadAllBytes(build + "big.bin");
		// Four blocks over 200000 bytes means each block is 50000 to 66666 bytes long, so offset
		// 70000 falls in the second block.
		big[70000] ^= 0xff; // one block changed
		File.WriteAllBytes(install + "big.bin", big);
		File.WriteAllText(install + "run.sh", File.ReadAllText(build + "run.sh")); // unchanged, not executable
		// sub dir/notes.txt is missing

		// as MainWindow.patchGame calls it
		MellaRo patcher = new MellaRo(65536);
		string source = UpdateServer.Url, version = "2";
		TreeHashData hashData = patcher.GetTreeHashData(source + version + "/main.dqpthd");
		Assert.Equal(3, hashData.data.Length);
		// The folder's file URI plus each relative name, read back through LocalPath, gives the
		// local path, for example "sub dir/notes.txt" under the install folder.
		string dirString = new Uri(install).ToString();
		foreach (ShortHashData entry in hashData.data) {
			string fileName = new Uri(dirString + entry.fileName).LocalPath;
			// Only files whose content does not match are downloaded. Attributes are set for every
			// entry, which restores run.sh's execute bit even though its content matched.
			if (!patcher.FileContentMatch(fileName, entry))
				patcher.PatchFileFS(source + version + "/" + entry.fileName, entry.fileCreatedDate, entry.fileMode, fileName);
			patcher.SetFileAttributes(fileName, entry.fileCreatedDate, entry.fileMode);
		}

		// Exactly three files, so patching left nothing extra behind.
		Assert.Equal(Files.Length, Directory.GetFiles(install, "*", SearchOption.AllDirectories).Length);
		foreach (string f in Files)
			Assert.Equal(File.ReadAllBytes(build + f), File.ReadAllBytes(install + f));
		Assert.True(new UnixFileInfo(install + "run.sh").FileAccessPermissions.HasFlag(FileAccessPermissions.UserExecute));

		// a block whose data does not match its served hash is not taken
		string blockHashes = server.Updates + "/2/big.bin.dqphdb";
		byte[] hdb = File.ReadAllBytes(blockHashes);
		hdb[104 + 36 + 16] ^= 0xff; // block 1's SHA1, after the file header and block 0's record
		// The corrupted hashes are written back into the served folder, so the next patch reads
		// them.
		File.WriteAllBytes(blockHashes, hdb);
		ShortHashData bigEntry = Array.Find(hashData.data, entry => entry.fileName == "big.bin");
		Assert.ThrowsAny<Exception>(() => patcher.PatchFileFS(source + version + "/big.bin", bigEntry.fileCreatedDate, bigEntry.fileMode, install + "big.bin"));
	}

	[Fact]
	public void VersionAndTreeDataFromTheServer()
	{
		Directory.CreateDirectory(server.Updates + "/v");
		File.WriteAllText(server.Updates + "/v/version.txt", "# latest\nversion = 3\nurl = elsewhere\n");
		File.WriteAllText(server.Updates + "/v/other.txt", "no known keys = 1\n");
		MellaRo patcher = new MellaRo();

		Assert.Equal("3", patcher.GetVersionData(UpdateServer.Url + "v/version.txt")["version"]);
		// A missing file throws, and so does a file with none of the expected keys.
		Assert.ThrowsAny<Exception>(() => patcher.GetVersionData(UpdateServer.Url + "none/version.txt"));
		Assert.ThrowsAny<Exception>(() => patcher.GetVersionData(UpdateServer.Url + "v/other.txt"));
		// A missing tree file does not throw; it gives data whose version is 0.
		Assert.Equal(0u, patcher.GetTreeHashData(UpdateServer.Url + "none/main.dqpthd").version);
	}
}
