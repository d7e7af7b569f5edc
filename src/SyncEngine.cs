using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using ManagedLibSSH2.QuickSync;
using MeldeTia.Tools;

abstract class SyncEngine : EngineBase, IDisposable
{
	public const string FallbackPrefix = "DravidorSyncFallback-";
	protected readonly SshConnection Session;
	protected readonly TransferOptions Task;
	protected readonly IBaseChannel Reporter;
	protected readonly ClockSettings Environment;
	public readonly SyncDefaults Options;
	private List<IRemoteFile> remoteFiles;
	protected readonly IStoreProvider PathResolver;
	public abstract IFileTable CreateFileTable(IEnumerable<SyncPlan.SyncAction> actions);
	public abstract void TransferFiles(List<SyncPlan.SyncAction> actions, List<LocalPath> files, ref SyncTotals totals);
	protected List<IRemoteFile> RemoteFiles
	{
		get
		{
			return this.remoteFiles;
		}
		private set
		{
			this.remoteFiles = value;
		}
	}
	public override string ToString()
	{
		return "Command-based file synchronization engine";
	}
	bool IsFastMode
	{
		get
		{
			return this.Task.Direction == SyncDirection.FastFingerprinting;
		}
	}
	protected SyncEngine(SshConnection session, TransferOptions task, IBaseChannel reporter, ClockSettings environment, SyncDefaults options, IStoreProvider pathResolver)
	{
		this.Session = session;
		this.PathResolver = pathResolver;
		this.Task = task;
		this.Reporter = reporter;
		this.Environment = environment;
		this.Options = options;
	}
	public static bool MatchesFilters(string path, ExcludePattern[] patterns)
	{
		return RemoteSyncer.ShouldInclude(path, patterns);
	}
	/// <summary>
	/// Escapes only ", \, $ and `, the characters still special inside POSIX double quotes. Null
	/// quotes as an empty string. Example: a$b becomes "a\$b".
	/// </summary>
	protected static string QuoteForShell(string value)
	{
		StringBuilder result = new StringBuilder("\"");
		foreach (char ch in value ?? "")
		{
			if (ch == '"' || ch == '\\' || ch == '$' || ch == '`')
			{
				result.Append('\\');
			}
			result.Append(ch);
		}
		result.Append('"');
		return result.ToString();
	}
	public virtual void Dispose()
	{
	}
	/// <summary>
	/// Returns null on any exception, reporting it as a warning, and on a non-zero exit when
	/// checkExitCode is set. Stderr lines become warnings rather than output.
	/// </summary>
	protected List<string> RunCommandLines(string command, bool checkExitCode = true)
	{
		Reporter?.ReportState(new RemoteAction.RemoteCommand(command));
		LineSplitter stderrSplitter = new LineSplitter();
		try
		{
			CommandResult wrapped = null;
			// With this flag, the resolver may substitute a command path; a null result or path
			// keeps the original command.
			if ((Task.Flags & SyncFlags.UseTerminalUsageFilter) != 0)
			{
				wrapped = PathResolver?.FindTarget(command);
			}
			string actualCommand;
			if (wrapped == null || wrapped.Path == null)
			{
				actualCommand = command;
			}
			else
			{
				actualCommand = wrapped.Path;
			}
			using (Libssh2Channel channel = Session.OpenChannel(actualCommand, null, ChannelMode.CreateNewOrTruncate))
			{
				if (wrapped != null)
				{
					wrapped.PopulateReport(channel, "File synchronization");
				}
				List<string> lines = new List<string>();
				channel.DataReceived += (sender, data, offset, count, stream) =>
				{
					// Stream 1 is stderr; the splitter carries a partial line over to the next
					// chunk.
					if (stream == 1)
					{
						foreach (string stderrLine in stderrSplitter.AppendAndSplit(data, offset, count))
						{
							Reporter?.ReportWarning(new SyncError
							{
								Warning = new SyncWarning(QuickSyncWarningType.StderrLine, stderrLine, 0)
							});
						}
					}
				};
				channel.DirectRead = true;
				using (StreamReader reader = new StreamReader(channel.StandardOutput))
				{
					for (; ; )
					{
						string line = reader.ReadLine();
						if (line == null)
						{
							break;
						}
						lines.Add(line);
					}
				}
				// Stdout has been read to EOF first, so the exit status is set after this wait.
				channel.Wait();
				if (channel.ExitStatus != 0 && checkExitCode)
				{
					return null;
				}
				return lines;
			}
		}
		catch (Exception ex)
		{
			Reporter?.ReportWarning(new SyncError
			{
				Warning = new SyncWarning(QuickSyncWarningType.RemoteCommandFailed, command, 0),
				Cause = ex
			});
			return null;
		}
	}
	public RemoteFileSet ScanRemoteTree()
	{
		RemoteFileSet.RemoteDirectory root = new RemoteFileSet.RemoteDirectory(null, null);
		using (SyncEngine.SyncWalker walker = new SyncEngine.SyncWalker(Task.Destination, this))
		{
			walker.WalkTree(root);
			RemoteFiles = walker.Entries;
		}
		return new RemoteFileSet
		{
			Root = root
		};
	}
	/// <summary>
	/// Callers pass a fresh GUID as the name, so concurrent runs do not share a script file. A
	/// failed run yields an empty list, never null.
	/// </summary>
	protected List<string> UploadAndRunScript(string name, byte[] script)
	{
		string scriptPath = Session.ResolveHomePath(SyncEngine.FallbackPrefix + name);
		try
		{
			using (RemoteWriteStream stream = Session.OpenUploadStream(scriptPath, script.Length, default(DateTime), default(int?)))
			{
				stream.Write(script, 0, script.Length);
			}
			Reporter?.ReportState(new RemoteAction.RemoteScript(script));
			return RunCommandLines("sh \"" + scriptPath + "\"", false) ?? new List<string>();
		}
		finally
		{
			// Runs even when the upload or run fails. A failed rm is only reported as a warning,
			// never thrown.
			if (!Options.KeepScripts)
			{
				RunCommandLines("rm \"" + scriptPath + "\"", true);
			}
		}
	}
	sealed class SyncWalker : IDisposable
	{
		SshConnection session;
		readonly SyncEngine engine;
		string rootPath;
		readonly TransferOptions task;
		ListingSource listingSource;
		Dictionary<string, DirectoryNode> directories = new Dictionary<string, DirectoryNode>();
		public List<IRemoteFile> Entries = new List<IRemoteFile>();
		public SyncWalker(string rootPath, SyncEngine engine)
		{
			this.session = engine.Session;
			this.engine = engine;
			this.rootPath = rootPath;
			task = engine.Task;
		}
		public void Dispose()
		{
		}
		List<string> RunCommand(string command, bool checkExitCode = true)
		{
			return engine.RunCommandLines(command, checkExitCode);
		}
		public void WalkTree(RemoteFileSet.RemoteDirectory root)
		{
			// Slot 0 is a placeholder, so file Ids (Entries.Count at insertion) start at 1 and
			// equal their index.
			Entries.Add(default(IRemoteFile));
			// A missing root directory yields an empty tree, not an error.
			if (RunCommand("test -d " + SyncEngine.QuoteForShell(this.rootPath), true) == null)
			{
				return;
			}
			if (listingSource == 0)
			{
				try
				{
					// Detected once per walker; any detection failure falls back to the fallback
					// listing format.
					listingSource = ListingParser.DetectSource(delegate (string command)
					{
						engine.Reporter?.ReportState(new RemoteAction.RemoteCommand(command));
						return session.RunCommandLines(command, true, null);
					}, ".");
				}
				catch
				{
					listingSource = ListingSource.Fallback;
				}
			}
			ListingParser parser = new ListingParser(listingSource);
			string listCommand = parser.GetListCommand(this.rootPath, true);
			List<string> output = RunCommand(listCommand, true);
			ListingParser.ListedEntry rootEntry;
			if (output == null)
			{
				rootEntry = default(ListingParser.ListedEntry);
			}
			else
			{
				// Without output the root entry is default, so its Device is 0 and the
				// device-boundary check never stops its children.
				rootEntry = output.Select(line => parser.ParseLine(line)).FirstOrDefault(entry => entry.Name != null);
			}
			List<DirectoryNode> pending = new List<DirectoryNode>();
			List<PendingLink> links = new List<PendingLink>();
			pending.Add(new DirectoryNode(root, new RemotePath(""), this.rootPath, rootEntry.Device));
			// Each pass lists all pending directories in one script. Links are resolved only when
			// no directories are pending, and directories reached through links feed the next
			// pass.
			while (pending.Count > 0 || links.Count > 0)
			{
				pending = ListDirectories(parser, pending, links);
				engine.Reporter?.ReportProgress(new SyncProgress
				{
					Stage = ImportMode.Replace
				});
				if (pending.Count == 0)
				{
					ResolveLinks(links, parser, pending);
					links.Clear();
				}
			}
		}
		void ResolveLinks(List<PendingLink> links, ListingParser parser, List<DirectoryNode> discovered)
		{
			// Output before the marker line is skipped, so anything printed before the script's
			// first command is ignored.
			string marker = Guid.NewGuid().ToString();
			MemoryStream script = new MemoryStream();
			using (StreamWriter writer = new StreamWriter(script) { NewLine = "\n" })
			{
				writer.WriteLine("echo " + marker);
				for (int i = 0; i < links.Count; i++)
				{
					// A "---link#i" header tags the following lines as link i; a "badlink:i" line
					// marks a failed listing.
					writer.WriteLine(String.Format("echo ---link#{0}", i));
					writer.WriteLine(parser.GetListCommand(links[i].SourcePath, true) + String.Format(" || echo badlink:{0}", i));
				}
				writer.Flush();
				List<string> output = this.engine.UploadAndRunScript(marker, script.ToArray());
				bool started = false;
				int current = -1;
				foreach (string line in output)
				{
					if (!started)
					{
						if (line == marker)
						{
							started = true;
						}
						continue;
					}
					else
					{
						if (line.StartsWith("---link#"))
						{
							// 8 is the length of "---link#"; an unparsable index sets -1, dropping
							// lines until the next header.
							if (!int.TryParse(line.Substring(8), out current))
							{
								current = -1;
							}
						}
						else
						{
							if (current >= 0 && current < links.Count)
							{
								int failed;
								// 8 is also the length of "badlink:"; the index must match the
								// current header.
								if (line.StartsWith("badlink:") && int.TryParse(line.Substring(8), out failed) && failed == current)
								{
									this.engine.Reporter?.ReportWarning(new SyncError
									{
										Warning = new SyncWarning(QuickSyncWarningType.UnreadableSourceSymlink, links[failed].Directory.Location.Append(links[failed].Name).Path, 0)
									});
								}
								else
								{
									PendingLink link = links[current];
									ListingParser.ListedEntry entry = parser.ParseLine(line);
									entry.Time -= task.Limits.TimestampOffset;
									if (entry.Kind == ListingParser.EntryKind.Directory)
									{
										if (SyncEngine.MatchesFilters(link.Directory.Location.Append(link.Name).Path, task.DirectoryFilters))
										{
											// Fast mode keeps the raw target. Otherwise a
											// directory already walked becomes a relative symlink
											// to it, and an unseen one becomes a real subdirectory
											// listed from the target path on the next pass.
											if (this.engine.IsFastMode)
											{
												link.Directory.Result.Symlinks.Add(new RemoteFileSet.RemoteDirectory.SymlinkEntry
												{
													IsDirectory = true,
													Name = link.Name,
													Target = link.Target
												});
											}
											else
											{
												if (this.directories.TryGetValue(link.SourcePath, out var existing))
												{
													link.Directory.Result.Symlinks.Add(new RemoteFileSet.RemoteDirectory.SymlinkEntry
													{
														IsDirectory = true,
														Name = link.Name,
														Target = SlashPath.GetRelativePath("/" + link.Directory.Location.ToString(), "/" + existing.Location.ToString(), false)
													});
												}
												else
												{
													DirectoryNode child = link.Directory.CreateChild(link.Name, entry.Device, link.SourcePath);
													link.Directory.Result.Subdirectories.Add(child.Result);
													discovered.Add(child);
												}
											}
										}
									}
									else if (entry.Kind == ListingParser.EntryKind.File)
									{
										if (link.Directory.IsIncluded && SyncEngine.MatchesFilters(SlashPath.GetFileName(link.Name), task.FileFilters))
										{
											string sourcePath = link.SourcePath;
											if (this.engine.IsFastMode)
											{
												link.Directory.Result.Symlinks.Add(new RemoteFileSet.RemoteDirectory.SymlinkEntry
												{
													IsDirectory = false,
													Name = link.Name,
													Target = link.Target
												});
											}
											else
											{
												// A file whose target's directory was walked, is
												// included and passes the filters becomes a relative
												// symlink. Any other file is copied as a regular
												// file read from the target path.
												if (this.directories.TryGetValue(SlashPath.GetDirectory(sourcePath), out var parent) && parent.IsIncluded && SyncEngine.MatchesFilters(SlashPath.GetFileName(link.Target), task.FileFilters))
												{
													link.Directory.Result.Symlinks.Add(new RemoteFileSet.RemoteDirectory.SymlinkEntry
													{
														IsDirectory = false,
														Name = link.Name,
														Target = SlashPath.GetRelativePath("/" + link.Directory.Location.ToString(), "/" + parent.Location.ToString() + "/" + SlashPath.GetFileName(link.Target), false)
													});
												}
												else
												{
													link.Directory.Result.Files.Add(new RemoteFileSet.RemoteFileEntry
													{
														Id = this.Entries.Count,
														Name = link.Name,
														Size = entry.Size,
														TimeOffset = entry.Time
													});
													this.Entries.Add(new IRemoteFile
													{
														Path = sourcePath,
														Time = entry.Time
													});
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
		}
		List<DirectoryNode> ListDirectories(ListingParser parser, List<DirectoryNode> pending, List<PendingLink> links)
		{
			List<DirectoryNode> next = new List<DirectoryNode>();
			string marker = Guid.NewGuid().ToString();
			MemoryStream script = new MemoryStream();
			using (StreamWriter writer = new StreamWriter(script) { NewLine = "\n" })
			{
				writer.WriteLine("echo " + marker);
				foreach (DirectoryNode directory in pending)
				{
					string directoryPath = directory.FullPath;
					// Registered before the output is parsed, so each "--dir:" header resolves to
					// its node.
					directories[directoryPath] = directory;
					writer.WriteLine("echo " + SyncEngine.QuoteForShell("--dir:" + directoryPath));
					writer.WriteLine(parser.GetListCommand(directoryPath, false));
				}
				writer.Flush();
				List<string> output = this.engine.UploadAndRunScript(marker, script.ToArray());
				bool started = false;
				DirectoryNode current = null;
				foreach (string line in output)
				{
					if (!started)
					{
						if (line == marker)
						{
							started = true;
						}
						continue;
					}
					else
					{
						if (line.StartsWith("--dir:"))
						{
							// 6 is the length of "--dir:".
							current = directories.GetOrDefault(line.Substring(6).Trim());
							if (current != null)
							{
								// The directory filter sees the relative path plus "/.", e.g.
								// "a/b/."; the root gives ".". This flag only gates files;
								// subdirectories are filtered separately.
								current.IsIncluded = SyncEngine.MatchesFilters((current.Location.Path + "/.").TrimStart('/'), task.DirectoryFilters);
							}
						}
						else
						{
							if (current != null)
							{
								ListingParser.ListedEntry entry = parser.ParseLine(line);
								entry.Time -= task.Limits.TimestampOffset;
								if (entry.Name != "." && entry.Name != "..")
								{
									string entryPath = current.FullPath + "/" + entry.Name;
									switch (entry.Kind)
									{
										case ListingParser.EntryKind.File:
											{
												if (current.IsIncluded && SyncEngine.MatchesFilters(entry.Name, task.FileFilters))
												{
													current.Result.Files.Add(new RemoteFileSet.RemoteFileEntry
													{
														Id = this.Entries.Count,
														Name = entry.Name,
														Size = entry.Size,
														TimeOffset = entry.Time
													});
													this.Entries.Add(new IRemoteFile
													{
														Path = entryPath,
														Time = entry.Time
													});
												}
											}
											break;
										case ListingParser.EntryKind.Symlink:
											{
												// Symlinks whose target could not be read are
												// dropped without a warning.
												if (entry.LinkTarget != null)
												{
													links.Add(new PendingLink(current, entry.Name, entry.LinkTarget));
												}
											}
											break;
										case ListingParser.EntryKind.Directory:
											{
												if (SyncEngine.MatchesFilters(current.Location.Append(entry.Name).Path, task.DirectoryFilters))
												{
													// A path already walked becomes a relative symlink,
													// so no directory is listed twice.
													if (directories.TryGetValue(entryPath, out var existing))
													{
														current.Result.Symlinks.Add(new RemoteFileSet.RemoteDirectory.SymlinkEntry
														{
															IsDirectory = true,
															Name = entry.Name,
															Target = SlashPath.GetRelativePath("/" + current.Location.ToString(), "/" + existing.Location.ToString(), false)
														});
													}
													else
													{
														DirectoryNode child = current.CreateChild(entry.Name, entry.Device);
														current.Result.Subdirectories.Add(child.Result);
														// With boundary breaking, a child on another device
														// is still recorded but never listed; a parent
														// device of 0 (unknown) never blocks.
														if ((task.Flags & SyncFlags.BreakAtDirectoryBoundaries) != SyncFlags.BreakAtDirectoryBoundaries || current.Device == 0 || entry.Device == current.Device)
														{
															next.Add(child);
														}
													}
												}
											}
											break;
									}
								}
							}
						}
					}
				}
			}
			return next;
		}
		sealed class DirectoryNode
		{
			public RemoteFileSet.RemoteDirectory Result;
			public RemotePath Location;
			public int Device;
			public string FullPath;
			public bool IsIncluded;
			public DirectoryNode(RemoteFileSet.RemoteDirectory result, RemotePath location, string fullPath, int device = 0)
			{
				this.Result = result;
				this.Device = device;
				this.Location = location;
				this.FullPath = fullPath;
			}
			public DirectoryNode CreateChild(string name, int device, string fullPath = null)
			{
				// Without an explicit path, the child path is the parent's with its trailing
				// slashes trimmed, plus "/" and the name, e.g. "/srv/" and "x" give "/srv/x".
				return new DirectoryNode(new RemoteFileSet.RemoteDirectory(this.Result, name), this.Location.Append(name), fullPath ?? this.FullPath.TrimEnd('/') + "/" + name, device);
			}
		}
		struct PendingLink
		{
			public DirectoryNode Directory;
			public string Name;
			public string Target;
			public string SourcePath
			{
				get
				{
					// The target is resolved against the directory that holds the link.
					return SlashPath.NormalizePath(SlashPath.CombinePaths(this.Directory.FullPath, this.Target));
				}
			}
			public PendingLink(DirectoryNode directory, string name, string target)
			{
				this.Directory = directory;
				this.Name = name;
				this.Target = target;
			}
		}
	}
	protected struct IRemoteFile
	{
		public string Path;
		public int Time;
	}
}
