/*
 * Tests directory transfer over SSH: SshDirectoryTransfer downloads, RemoteSyncer uploads and
 * downloads through its helper, file-by-file and tar engines, filter rules and ZipWriter's header
 * fields. Connections come from SshTests.Connect. Remote trees are built with shell commands
 * inside mktemp directories, and local directories are registered in _LocalDirs so that Dispose
 * deletes them after each test. Synchronize captures RemoteSyncer's debug log, and tests search
 * that log for the name of the engine that was chosen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ManagedLibSSH2.QuickSync;
using Xunit;

public class SyncTests : IDisposable
{
	/// <summary>
	/// Every local directory handed out by NewLocalDir is listed here. Dispose deletes only the
	/// ones that were actually created.
	/// </summary>
	readonly List<string> _LocalDirs = new List<string>();

	public void Dispose()
	{
		foreach (string dir in _LocalDirs)
			if (Directory.Exists(dir))
				Directory.Delete(dir, true);
	}

	//Through BackgroundSessionInitiator, as the program connects; compression lets RemoteSyncer pick the tar engine for uploads
	static SshConnection Connect(bool compression = false)
	{
		var settings = SshTests.Settings();
		settings.EnableCompression = compression;
		return SshTests.Connect(settings, TestServer.Password);
	}

	static string Run(SshConnection ssh, string command)
	{
		// The true argument makes a failing command yield null, which fails the test. The lines
		// are joined with "\n", so single-line output such as a path comes back as it is.
		var lines = ssh.RunCommandLines(command, true, null);
		Assert.NotNull(lines);
		return string.Join("\n", lines);
	}

	//a.txt, sub/b.txt, sub/deep/c.txt, empty/, link.txt -> a.txt, linkdir -> sub, outlink -> a file outside the tree
	static string MakeRemoteTree(SshConnection ssh)
	{
		// The last echo prints the tree's path, which becomes the return value. out.txt lies
		// beside the tree, so outlink points outside it. a.txt and sub/b.txt get the Unix time
		// 1500000000.
		return Run(ssh, "d=$(mktemp -d) && cd $d && mkdir -p tree/sub/deep tree/empty && echo outside > out.txt && cd tree && echo one > a.txt && echo two > sub/b.txt && echo three > sub/deep/c.txt"
			+ " && ln -s a.txt link.txt && ln -s sub linkdir && ln -s ../out.txt outlink && touch -d @1500000000 a.txt sub/b.txt && echo $d/tree");
	}

	string NewLocalDir()
	{
		// Only a unique path is made here. The transfer under test, or the caller, creates the
		// directory.
		string dir = Path.Combine(Path.GetTempPath(), "synctest-" + Guid.NewGuid().ToString("N"));
		_LocalDirs.Add(dir);
		return dir;
	}

	static void AssertDownloadedTree(string local)
	{
		Assert.Equal("one\n", File.ReadAllText(Path.Combine(local, "a.txt")));
		Assert.Equal("three\n", File.ReadAllText(Path.Combine(local, "sub/deep/c.txt")));
		Assert.True(Directory.Exists(Path.Combine(local, "empty")));
		// The remote modification time must arrive unchanged: 1500000000 seconds after UnixEpoch.
		Assert.Equal(DirectoryReader.UnixEpoch.AddSeconds(1500000000), File.GetLastWriteTimeUtc(Path.Combine(local, "sub/b.txt")));
		// Links inside the tree stay links with their relative target. outlink points outside the
		// tree, so it must arrive as a regular file holding the target's contents.
		Assert.Equal("a.txt", SymlinkResolver.Resolve(Path.Combine(local, "link.txt")).Key);
		Assert.Equal("sub", SymlinkResolver.Resolve(Path.Combine(local, "linkdir")).Key);
		Assert.False(File.GetAttributes(Path.Combine(local, "outlink")).HasFlag(FileAttributes.ReparsePoint));
		Assert.Equal("outside\n", File.ReadAllText(Path.Combine(local, "outlink")));
	}

	[Fact]
	public void DownloadFileByFile_CopiesTreeLinksAndTimesWithStagesInOrder()
	{
		using (var ssh = Connect())
		{
			string remote = MakeRemoteTree(ssh), local = NewLocalDir();
			var stages = new List<SshDirectoryTransfer.ProgressKind>();
			var messages = new List<string>();
			var transfer = new SshDirectoryTransfer(ssh, "/tmp");
			// A stage is recorded only when it differs from the last one recorded, so the list
			// gives the order of stages. The Count check is needed because LastOrDefault on an
			// empty list returns the enum's default value, which could equal the first Kind.
			transfer.Progress += e => { if (stages.LastOrDefault() != e.Kind || stages.Count == 0) stages.Add(e.Kind); };
			transfer.Message += (s, m) => messages.Add(m);
			transfer.DownloadDirectory(remote, local, null, null, false);
			Assert.Empty(messages);
			AssertDownloadedTree(local);
			Assert.Equal(new[] { SshDirectoryTransfer.ProgressKind.Scanning, SshDirectoryTransfer.ProgressKind.Synchronizing, SshDirectoryTransfer.ProgressKind.DownloadingLinks }, stages.ToArray());
		}
	}

	//As the sysroot forms download: the tar option lets RemoteSyncer use the DravidorSync helper
	[Fact]
	public void DownloadWithTarArchiveOption_CopiesTheSameTreeThroughTheHelper()
	{
		using (var ssh = Connect())
		{
			string remote = MakeRemoteTree(ssh), local = NewLocalDir();
			// After chmod 000 the test user cannot read the locked folder. The download must
			// report it by name and still copy the rest.
			Run(ssh, $"mkdir {remote}/locked && touch {remote}/locked/secret && chmod 000 {remote}/locked");
			var messages = new List<string>();
			var transfer = new SshDirectoryTransfer(ssh, "/tmp") { UseTarArchive = true };
			transfer.Message += (s, m) => messages.Add(m);
			transfer.DownloadDirectory(remote, local, null, null, false);
			AssertDownloadedTree(local);
			Assert.DoesNotContain(messages, m => m.Contains("slow"));
			Assert.Contains(messages, m => m.Contains("Unreadable remote directory 'locked'"));
		}
	}

	/// <summary>
	/// The helper's source file is expected next to the test assembly.
	/// </summary>
	static readonly string HelperSource = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DravidorSync.cpp");

	//Runs RemoteSyncer with its debug log and returns the log
	static string Synchronize(SshConnection ssh, TransferOptions options, out SyncTotals totals, string helperSource = null)
	{
		// The writer is disposed before the log is read, so its buffer is flushed.
		// MemoryStream.ToArray still works after the stream is closed.
		var log = new MemoryStream();
		using (var writer = new StreamWriter(log))
			totals = new RemoteSyncer(helperSource).Synchronize(ssh, options, null, null, null, writer);
		return Encoding.UTF8.GetString(log.ToArray());
	}

	[Fact]
	public void FirstSyncWithoutHelper_UploadsBuildsAndRunsIt()
	{
		using (var ssh = Connect())
		{
			// Removing the helper's install folder and source on the server forces this sync to
			// upload, build and run the helper. The check afterwards shows that the built binary
			// answers with its banner.
			Run(ssh, "rm -rf ~/.DravidorSync ~/DravidorSync.cpp");
			string remote = MakeRemoteTree(ssh), local = NewLocalDir();
			// Source is the local side and Destination the remote side in both directions.
			// Direction alone decides which way the files move.
			string log = Synchronize(ssh, new TransferOptions { Direction = SyncDirection.Download, Source = local, Destination = remote }, out SyncTotals totals, HelperSource);
			Assert.Contains("DravidorSync synchronization engine", log);
			Assert.DoesNotContain("slow", log);
			Assert.Equal("DravidorSync v1.2 Ready", Run(ssh, "echo | ~/.DravidorSync/DravidorSync-v1.2 | head -1"));
			AssertDownloadedTree(local);
		}
	}

	[Fact]
	public void UploadThroughHelper_SendsOnlyTheChangedFileAndDeletesExtraOnes()
	{
		// The local tree holds two regular files (a.txt and sub/b.txt), an empty folder and a
		// link, so the first sync copies 2 files.
		string local = MakeLocalTree();
		using (var ssh = Connect())
		{
			string remote = Run(ssh, "mktemp -d") + "/up";
			var options = new TransferOptions { Direction = SyncDirection.Upload, Source = local, Destination = remote, Flags = SyncFlags.DeleteExtraFiles };
			Assert.Contains("DravidorSync synchronization engine", Synchronize(ssh, options, out SyncTotals first, HelperSource));
			Assert.Equal(2, first.FilesCopied);
			AssertUploadedTree(ssh, remote);

			// The second run must copy only a.txt (1 copied, 1 up to date). Because of
			// DeleteExtraFiles it must also remove the extra.txt created on the server.
			File.WriteAllText(Path.Combine(local, "a.txt"), "changed");
			Run(ssh, $"touch {remote}/extra.txt");
			Synchronize(ssh, options, out SyncTotals second, HelperSource);
			Assert.Equal(1, second.FilesCopied);
			Assert.Equal(1, second.FilesUpToDate);
			// This prints "changed|gone" only when a.txt has the new contents and extra.txt no
			// longer exists.
			Assert.Equal("changed|gone", Run(ssh, $"cd {remote} && echo \"$(cat a.txt)|$(test -e extra.txt || echo gone)\""));
		}
	}

	string MakeLocalTree()
	{
		string local = NewLocalDir();
		Directory.CreateDirectory(Path.Combine(local, "sub", "empty"));
		File.WriteAllText(Path.Combine(local, "a.txt"), "one");
		File.WriteAllText(Path.Combine(local, "sub", "b.txt"), "two");
		// The fractional .7 second checks that the whole-second remote time still comes out as
		// 1500000000.
		File.SetLastWriteTimeUtc(Path.Combine(local, "sub", "b.txt"), DirectoryReader.UnixEpoch.AddSeconds(1500000000.7));
		DirectoryReader.CreateFileSymlink(LocalPath.Create(Path.Combine(local, "link.txt")), "a.txt", DirectoryReader.SymlinkFlags.None, null);
		return local;
	}

	static void AssertUploadedTree(SshConnection ssh, string remote)
	{
		// A single shell call checks that the empty folder exists and prints both contents,
		// b.txt's modification time and the link target, joined with "|".
		Assert.Equal("one|two|1500000000|a.txt", Run(ssh, $"cd {remote} && test -d sub/empty && echo \"$(cat a.txt)|$(cat sub/b.txt)|$(stat -c %Y sub/b.txt)|$(readlink link.txt)\""));
	}

	[Fact]
	public void UploadFileByFile_SendsOnlyTheChangedFileAndDeletesExtraOnes()
	{
		string local = MakeLocalTree();
		using (var ssh = Connect())
		{
			string remote = Run(ssh, "mktemp -d") + "/up";
			var options = new TransferOptions { Direction = SyncDirection.Upload, Source = local, Destination = remote, Flags = SyncFlags.FileByFile | SyncFlags.DeleteExtraFiles };
			// No helper source is passed here. The FileByFile flag must make the log name the
			// file-by-file engine.
			Assert.Contains("File-by-file", Synchronize(ssh, options, out SyncTotals first));
			Assert.Equal(2, first.FilesCopied);
			AssertUploadedTree(ssh, remote);

			File.WriteAllText(Path.Combine(local, "a.txt"), "changed");
			Run(ssh, $"touch {remote}/extra.txt");
			Synchronize(ssh, options, out SyncTotals second);
			Assert.Equal(1, second.FilesCopied);
			Assert.Equal(1, second.FilesUpToDate);
			Assert.Equal("changed|gone", Run(ssh, $"cd {remote} && echo \"$(cat a.txt)|$(test -e extra.txt || echo gone)\""));
		}
	}

	[Fact]
	public void UploadByTarStreaming_CreatesTheTree()
	{
		string local = MakeLocalTree();
		// No flag asks for tar. The only change from the helper tests is the compressed
		// connection, and the log must then name the tar engine.
		using (var ssh = Connect(true))
		{
			string remote = Run(ssh, "mktemp -d") + "/up";
			string log = Synchronize(ssh, new TransferOptions { Direction = SyncDirection.Upload, Source = local, Destination = remote }, out SyncTotals totals);
			Assert.Contains("TAR synchronization engine", log);
			Assert.Equal(2, totals.FilesCopied);
			AssertUploadedTree(ssh, remote);
		}
	}

	[Fact]
	public void Filters_ExcludedFolderIsNeitherListedNorCopied()
	{
		using (var ssh = Connect())
		{
			string remote = MakeRemoteTree(ssh), local = NewLocalDir();
			// The first filter, starting with "-", excludes sub and everything below it. ".*"
			// includes everything else. The log must not even mention sub, so the folder is not
			// listed as well as not copied.
			var filters = new[] { new SavedQuickSyncFilter("-^sub(/|$)").ToFilter(false), new SavedQuickSyncFilter(".*").ToFilter(false) };
			string log = Synchronize(ssh, new TransferOptions { Direction = SyncDirection.Download, Source = local, Destination = remote, Flags = SyncFlags.FileByFile, DirectoryFilters = filters }, out SyncTotals totals);
			Assert.DoesNotContain("sub", log);
			Assert.False(Directory.Exists(Path.Combine(local, "sub")));
			Assert.Equal("one\n", File.ReadAllText(Path.Combine(local, "a.txt")));
		}
	}

	[Fact]
	public void UnreadableRemoteFolder_GivesAWarningAndTheRestSyncs()
	{
		using (var ssh = Connect())
		{
			string remote = MakeRemoteTree(ssh), local = NewLocalDir();
			Run(ssh, $"mkdir {remote}/locked && touch {remote}/locked/secret && chmod 000 {remote}/locked");
			var messages = new List<string>();
			var transfer = new SshDirectoryTransfer(ssh, "/tmp");
			transfer.Message += (s, m) => messages.Add(m);
			transfer.DownloadDirectory(remote, local, null, null, false);
			// The warning must name the folder and the permission error. Everything else still
			// arrives, but the locked file is not created.
			Assert.Contains(messages, m => m.Contains("locked") && m.Contains("Permission denied"));
			AssertDownloadedTree(local);
			Assert.False(File.Exists(Path.Combine(local, "locked", "secret")));
		}
	}

	[Fact]
	public void Filters_FirstMatchDecidesAndAnEmptyListFiltersNothing()
	{
		var skip = new SavedQuickSyncFilter("-^sub(/|$)").ToFilter(false);
		var all = new SavedQuickSyncFilter(".*").ToFilter(false);
		// "sub/." matches the exclusion first, while "sub2" fails ^sub(/|$) and reaches ".*". With
		// only the exclusion, "x" matches nothing and is excluded. An empty or null list includes
		// everything.
		Assert.False(RemoteSyncer.ShouldInclude("sub/.", new[] { skip, all }));
		Assert.True(RemoteSyncer.ShouldInclude("sub2", new[] { skip, all }));
		Assert.False(RemoteSyncer.ShouldInclude("x", new[] { skip }));
		Assert.True(RemoteSyncer.ShouldInclude("x", new ExcludePattern[0]));
		Assert.True(RemoteSyncer.ShouldInclude("x", null));
	}

	[Fact]
	public void ZipWriter_StoresCrc32AndDosDateTime()
	{
		// NewLocalDir only makes up a path, so the directory is created here before the zip is
		// written into it.
		string zip = Path.Combine(Directory.CreateDirectory(NewLocalDir()).FullName, "x.zip");
		using (var writer = new ZipWriter(zip))
			writer.AddBytes(Encoding.ASCII.GetBytes("123456789"), "dir/x.txt", new DateTime(2021, 3, 4, 5, 6, 8));
		byte[] data = File.ReadAllBytes(zip);
		// In a ZIP local file header the DOS time is at offset 10, the date at 12 and the CRC-32
		// at 14. DOS time stores hours<<11 | minutes<<5 | seconds/2, so 8 seconds is stored as 4.
		Assert.Equal((5 << 11) | (6 << 5) | 4, BitConverter.ToUInt16(data, 10));
		// The DOS date is (year-1980)<<9 | month<<5 | day, here 41<<9 | 3<<5 | 4.
		Assert.Equal(((2021 - 1980) << 9) | (3 << 5) | 4, BitConverter.ToUInt16(data, 12));
		// 0xCBF43926 is the standard CRC-32 check value of "123456789".
		Assert.Equal(0xCBF43926, BitConverter.ToUInt32(data, 14));
	}
}
