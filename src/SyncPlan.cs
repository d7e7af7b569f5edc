/*
 * Builds synchronization plans: ordered lists of directory, transfer and delete actions, plus a
 * separate list of symbolic links to create. SyncPlanner walks a remote file set against the local
 * tree. It looks up each remote entry in a case-insensitive index of the local directory, chooses
 * transfers by the overwrite trigger and, when asked, removes local leftovers. TreeSyncPlanner
 * first reads the whole local tree through filters and an optional store, and numbers the files it
 * transfers. Directory actions are paired through scopes returned by EnterDirectory, which must be
 * disposed in nesting order so that each enter action gets a matching return or is dropped.
 */
using ManagedLibSSH2.QuickSync;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal partial class SyncPlan
{
	/// <summary>
	/// Argument carries a per-action number: transfers store the remote file's Id there, and every
	/// other shown action passes 0.
	/// </summary>
	private void AddAction(SyncPlan.ActionType action, string path, int argument = 0)
	{
		this.Actions.Add(new SyncPlan.SyncAction(action, path, argument));
	}

	public IDisposable EnterDirectory(string name, bool exists, int argument)
	{
		// Count is read after the enter action is added, so the scope knows that action sits at
		// index count - 1. Example: on an empty plan the scope records 1 and the enter action is
		// Actions[0].
		this.AddAction((!exists) ? SyncPlan.ActionType.CreateAndEnterDirectory : SyncPlan.ActionType.EnterDirectory, name, argument);
		int count = this.Actions.Count;
		return new SyncPlan.DirectoryScope(this, count);
	}

	public List<SyncPlan.SyncAction> Actions = new List<SyncPlan.SyncAction>();

	/// <summary>
	/// Links are kept apart from Actions, with full local paths, so they take no part in the
	/// enter/return ordering.
	/// </summary>
	public List<SyncPlan.SymlinkEntry> Symlinks = new List<SyncPlan.SymlinkEntry>();

	public enum ActionType
	{
		CreateAndEnterDirectory,
		EnterDirectory,
		GoToParentDirectory,
		TransferFile,
		DeleteTargetFile,
		DeleteEmptyTargetDirectory,
		DeleteTargetDirectoryRecursively,
		CreateRemoteSymlink,
		PrintStderrMessage
	}

	public struct SyncAction
	{
		public SyncAction(SyncPlan.ActionType action, string path, int argument = 0)
		{
			this.Action = action;
			this.Path = path;
			this.Argument = argument;
		}

		public override string ToString()
		{
			return string.Format("{0} {1}", this.Action, this.Path);
		}

		public readonly SyncPlan.ActionType Action;

		public readonly string Path;

		public readonly int Argument;
	}

	public struct SymlinkEntry
	{
		public SymlinkEntry(LocalPath linkPath, string targetPath, bool isDirectory)
		{
			this.LinkPath = linkPath.FullPath;
			this.TargetPath = targetPath;
			this.IsDirectory = isDirectory;
		}

		public readonly string LinkPath;

		public readonly string TargetPath;

		public readonly bool IsDirectory;
	}

	public class SyncJobBase
	{
		public event Action<SyncWarning, Exception> Warning;

		/// <summary>
		/// Indexes a local directory by name, ignoring case, so remote names that differ only in
		/// case find the same local entry. A later entry with an equal name replaces the earlier
		/// one. If reading fails partway, a warning is raised and the entries read so far are still
		/// returned. With no subscriber the failure passes silently.
		/// </summary>
		protected Dictionary<string, DirectoryReader.FindData> IndexTarget(LocalPath path)
		{
			Dictionary<string, DirectoryReader.FindData> dictionary = new Dictionary<string, DirectoryReader.FindData>(StringComparer.InvariantCultureIgnoreCase);
			try
			{
				foreach (DirectoryReader.FindData entry in DirectoryReader.Enumerate(path, true))
				{
					dictionary[entry.FileName] = entry;
				}
			}
			catch (Exception ex)
			{
				// The handler is copied to a local first, so an unsubscribe between the null check
				// and the call cannot cause a null invocation.
				Action<SyncWarning, Exception> action = this.Warning;
				if (action != null)
				{
					SyncWarning warning = new SyncWarning
					{
						Path = path.FullPath,
						Type = QuickSyncWarningType.UnreadableLocalDirectory
					};
					action(warning, ex);
				}
			}
			return dictionary;
		}

		protected void ReportWarning(SyncWarning warning, Exception exception)
		{
			Action<SyncWarning, Exception> action = this.Warning;
			if (action != null)
			{
				action(warning, exception);
			}
		}

		protected bool MatchesFilter(string name, ExcludePattern[] patterns)
		{
			return RemoteSyncer.ShouldInclude(name, patterns);
		}

		/// <summary>
		/// Counters are filled in while planning, before any action runs.
		/// </summary>
		public SyncTotals Stats;
	}

	public class SyncPlanner : SyncPlan.SyncJobBase
	{
		public SyncPlanner(TransferOptions options, RemoteFileSet remoteFiles)
		{
			this.options = options;
			this.remoteFiles = remoteFiles;
		}

		/// <summary>
		/// Starts a fresh plan on each call and walks from the configured source folder and the
		/// remote root.
		/// </summary>
		public SyncPlan BuildPlan()
		{
			this.plan = new SyncPlan();
			this.PlanDirectory(LocalPath.Create(this.options.Source), this.remoteFiles.Root);
			return this.plan;
		}

		/// <summary>
		/// Handles one directory in three passes (files, subdirectories, links) and then,
		/// optionally, deletes leftovers. Each matched local entry is removed from the index, so
		/// whatever remains after the passes has no remote counterpart.
		/// </summary>
		private void PlanDirectory(LocalPath localDir, RemoteFileSet.RemoteDirectory remoteDir)
		{
			Dictionary<string, DirectoryReader.FindData> dictionary = this.IndexTarget(localDir);
			// Tracks names already planned in this directory, ignoring case. When several remote
			// entries differ only by case, the first one wins and the later ones are skipped
			// without a warning, because they would collide on one local name.
			SyncPlan.SyncPlanner.PathSet names = new SyncPlan.SyncPlanner.PathSet();
			base.Stats.Warnings++;
			foreach (RemoteFileSet.RemoteFileEntry file in remoteDir.Files)
			{
				if (file.Name.Contains(":")) //Cannot create a local file with a colon in its name
				{
					this.ReportWarning(new SyncWarning(QuickSyncWarningType.SkippingUnsupportedPath, localDir.Combine(file.Name).FullPath, 0), null);
				}
				else if (this.MatchesFilter(file.Name, this.options.FileFilters))
				{
					if (names.TryAdd(file.Name))
					{
						DirectoryReader.FindData existing;
						if (dictionary.TryGetValue(file.Name, out existing))
						{
							dictionary.Remove(file.Name);
							// When HasAttribute reports this mask on the existing entry, that
							// entry is planned for removal and the file is transferred without
							// consulting the trigger.
							if (existing.HasAttribute(FileAttributes.Directory | FileAttributes.ReparsePoint))
							{
								this.PlanRemoval(localDir, existing);
							}
							else
							{
								// Always, and any trigger not handled below, lead to a transfer.
								// OnlyIfMissing skips every existing file. Stat skips only when
								// the remote and local metadata compare equal.
								QuickSyncOverwriteTrigger trigger = this.options.OverwriteTrigger;
								if (trigger != QuickSyncOverwriteTrigger.Always)
								{
									if (trigger != QuickSyncOverwriteTrigger.OnlyIfMissing)
									{
										if (trigger == QuickSyncOverwriteTrigger.Stat)
										{
											if (DirectoryReader.FileMetadata.AreEqual(file.ToMetadata(), new DirectoryReader.FileMetadata(existing)))
											{
												base.Stats.FilesUpToDate++;
												base.Stats.BytesSkipped += existing.Size;
												continue;
											}
										}
									}
									else
									{
										base.Stats.FilesUpToDate++;
										base.Stats.BytesSkipped += existing.Size;
										continue;
									}
								}
							}
						}
						// Transfer actions carry only the bare name; the target directory is
						// implied by the enter actions before them.
						base.Stats.BytesCopied += file.Size;
						this.plan.AddAction(SyncPlan.ActionType.TransferFile, file.Name, file.Id);
						base.Stats.FilesTotal++;
					}
				}
			}
			foreach (RemoteFileSet.RemoteDirectory subdirectory in remoteDir.Subdirectories)
			{
				if (subdirectory.Name.Contains(":")) //Cannot create a local file with a colon in its name
				{
					this.ReportWarning(new SyncWarning(QuickSyncWarningType.SkippingUnsupportedPath, localDir.Combine(subdirectory.Name).FullPath, 0), null);
				}
				else if (subdirectory.FullPath == null || this.MatchesFilter(subdirectory.FullPath.Replace('\\', '/'), this.options.DirectoryFilters))
				{
					if (names.TryAdd(subdirectory.Name))
					{
						bool exists = false;
						DirectoryReader.FindData existing;
						if (dictionary.TryGetValue(subdirectory.Name, out existing))
						{
							dictionary.Remove(subdirectory.Name);
							// A link or a non-directory standing where a directory belongs is
							// planned for removal, and the directory is then created. A real
							// directory is simply entered.
							if (existing.HasAttribute(FileAttributes.ReparsePoint) || !existing.HasAttribute(FileAttributes.Directory))
							{
								this.PlanRemoval(localDir, existing);
							}
							else
							{
								exists = true;
							}
						}
						// On disposal the scope drops the enter action when an existing directory
						// needed no work; otherwise it appends the return to the parent.
						using (this.plan.EnterDirectory(subdirectory.Name, exists, 0))
						{
							this.PlanDirectory(localDir.Combine(subdirectory.Name), subdirectory);
						}
					}
				}
			}
			foreach (RemoteFileSet.RemoteDirectory.SymlinkEntry link in remoteDir.Symlinks)
			{
				if (link.Name.Contains(":")) //Cannot create a local file with a colon in its name
				{
					this.ReportWarning(new SyncWarning(QuickSyncWarningType.SkippingUnsupportedPath, localDir.Combine(link.Name).FullPath, 0), null);
				}
				else if (names.TryAdd(link.Name))
				{
					base.Stats.Directories++;
					// The filter follows the link kind: directory links are checked by path
					// against directory filters, file links by name against file filters. A
					// filtered link is not removed from the index, so its local entry reaches the
					// leftover pass.
					if (link.IsDirectory)
					{
						if (!this.MatchesFilter(remoteDir.CombinePath(link.Name).Replace('\\', '/'), this.options.DirectoryFilters))
						{
							continue;
						}
					}
					else if (!this.MatchesFilter(link.Name, this.options.FileFilters))
					{
						continue;
					}
					DirectoryReader.FindData existing;
					if (dictionary.TryGetValue(link.Name, out existing))
					{
						dictionary.Remove(link.Name);
						// An existing local link of the same kind is kept only when it resolves to
						// the same target and the resolver's flag is true. A failed resolve is
						// swallowed and falls through, so the link is planned again.
						if (existing.HasAttribute(FileAttributes.ReparsePoint) && existing.HasAttribute(FileAttributes.Directory) == link.IsDirectory)
						{
							try
							{
								KeyValuePair<string, bool> target = SymlinkResolver.Resolve(localDir.Combine(link.Name).FullPath);
								if (target.Key == link.Target && target.Value)
								{
									continue;
								}
							}
							catch
							{
							}
						}
					}
					this.plan.Symlinks.Add(new SyncPlan.SymlinkEntry(localDir.Combine(link.Name), link.Target, link.IsDirectory));
				}
			}
			// Leftovers are local entries with no remote counterpart. They pass through the same
			// filters, so excluded local items are not deleted.
			if ((this.options.Flags & SyncFlags.DeleteExtraFiles) != 0)
			{
				foreach (KeyValuePair<string, DirectoryReader.FindData> leftover in dictionary)
				{
					if (leftover.Value.HasAttribute(FileAttributes.Directory))
					{
						if (!this.MatchesFilter(remoteDir.CombinePath(leftover.Key).Replace('\\', '/'), this.options.DirectoryFilters))
						{
							continue;
						}
					}
					else if (!this.MatchesFilter(leftover.Key, this.options.FileFilters))
					{
						continue;
					}
					this.PlanRemoval(localDir, leftover.Value);
				}
			}
		}

		/// <summary>
		/// Plans deletion of one local entry. Links are deleted as single entries without being
		/// followed; a directory link uses the directory action and is not counted in FilesDeleted.
		/// Real directories are emptied depth-first, so each directory delete comes after the
		/// deletes of its contents.
		/// </summary>
		public void PlanRemoval(LocalPath localDir, DirectoryReader.FindData entry)
		{
			LocalPath path = localDir.Combine(entry.FileName);
			if (entry.HasAttribute(FileAttributes.ReparsePoint))
			{
				if (entry.HasAttribute(FileAttributes.Directory))
				{
					this.plan.AddAction(SyncPlan.ActionType.DeleteEmptyTargetDirectory, path.FullPath, 0);
					return;
				}
				base.Stats.FilesDeleted++;
				this.plan.AddAction(SyncPlan.ActionType.DeleteTargetFile, path.FullPath, 0);
				return;
			}
			else
			{
				if (entry.HasAttribute(FileAttributes.Directory))
				{
					try
					{
						foreach (DirectoryReader.FindData child in DirectoryReader.Enumerate(path, false))
						{
							this.PlanRemoval(path, child);
						}
						this.plan.AddAction(SyncPlan.ActionType.DeleteEmptyTargetDirectory, path.FullPath, 0);
						return;
					}
					catch (Exception ex)
					{
						// If listing fails, the directory delete is not planned, but children
						// planned before the failure stay in the plan.
						this.ReportWarning(new SyncWarning
						{
							Path = path.FullPath,
							Type = QuickSyncWarningType.UnreadableLocalDirectory
						}, ex);
						return;
					}
				}
				base.Stats.FilesDeleted++;
				this.plan.AddAction(SyncPlan.ActionType.DeleteTargetFile, path.FullPath, 0);
			}
		}

		/// <summary>
		/// Builds a standalone plan that removes top-level local subdirectories whose names appear
		/// in the list, ignoring case. It replaces the planner's plan field, so a plan from
		/// BuildPlan must be taken before this is called.
		/// </summary>
		public SyncPlan PlanExcludedDirectories(LocalPath localDir, string[] directoryNames)
		{
			this.plan = new SyncPlan();
			HashSet<string> hashSet = DataExtensions.ToHashSet(directoryNames.EnsureNotNull<string>(), StringComparer.InvariantCultureIgnoreCase);
			foreach (DirectoryReader.FindData entry in DirectoryReader.Enumerate(localDir, true))
			{
				if (entry.HasAttribute(FileAttributes.Directory))
				{
					if (hashSet.Contains(entry.FileName ?? ""))
					{
						this.PlanRemoval(localDir, entry);
					}
				}
			}
			return this.plan;
		}

		private SyncPlan plan;

		private TransferOptions options;

		private RemoteFileSet remoteFiles;

		private class PathSet
		{
			/// <summary>
			/// Returns false for a repeated name, ignoring case, and leaves the set unchanged.
			/// </summary>
			public bool TryAdd(string name)
			{
				if (this.names.Contains(name))
				{
					return false;
				}
				this.names.Add(name);
				return true;
			}

			private HashSet<string> names = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
		}
	}

	public partial class TreeSyncPlanner : SyncPlan.SyncJobBase
	{
		public TreeSyncPlanner(TransferOptions options, RemoteFileSet remoteFiles, ClockSettings clock, bool destinationMissing, IStoreProvider store)
		{
			this.options = options;
			this.remoteFiles = remoteFiles;
			this.clock = clock;
			this.destinationMissing = destinationMissing;
			this.store = store;
			// Slot 0 holds an empty path, so the indices returned by AddFile start at 1.
			this.files.Add(LocalPath.FromString(""));
		}

		private SyncPlan.TreeSyncPlanner.DirectoryListing ListLocalDirectory(LocalPath localDir, RemotePath path)
		{
			// The directory's own match is tested on its remote path plus "/.", which is just "."
			// for the root and "docs/." for "docs". The result is recorded under the local path.
			bool matched = base.MatchesFilter(path.Append(".").Path, this.options.DirectoryFilters);
			this.filterStates[localDir.FullPath] = new SyncPlan.TreeSyncPlanner.FilterState(path, matched);
			List<SyncPlan.TreeSyncPlanner.PlannedEntry> list = new List<SyncPlan.TreeSyncPlanner.PlannedEntry>();
			DirectoryReader.FindData[] entries;
			try
			{
				entries = DirectoryReader.Enumerate(localDir, true).ToArray<DirectoryReader.FindData>();
			}
			catch (Exception ex)
			{
				this.ReportWarning(new SyncWarning(QuickSyncWarningType.UnreadableLocalDirectory, localDir.FullPath, 0), ex);
				entries = new DirectoryReader.FindData[0];
			}
			// Subdirectories are listed even when this directory is unmatched, so deeper included
			// folders are still reached. Files are listed only when the directory matched. A read
			// failure is reported and yields an empty listing.
			foreach (DirectoryReader.FindData entry in entries)
			{
				if (entry.HasAttribute(FileAttributes.Directory))
				{
					// The store, when present, can veto an entry before any filter is applied.
					if (!(this.store != null && this.store.SkipDirectory(localDir, entry.FileName)) && base.MatchesFilter(path.Append(entry.FileName).Path, this.options.DirectoryFilters))
					{
						list.Add(new SyncPlan.TreeSyncPlanner.PlannedEntry
						{
							Name = entry.FileName,
							Attributes = entry.dwFileAttributes,
							Info = new DirectoryReader.FileMetadata(entry)
						});
					}
				}
				else if (matched && !(this.store != null && this.store.SkipFile(localDir, entry.FileName)) && base.MatchesFilter(entry.FileName, this.options.FileFilters))
				{
					list.Add(new SyncPlan.TreeSyncPlanner.PlannedEntry
					{
						Name = entry.FileName,
						Attributes = entry.dwFileAttributes,
						Info = new DirectoryReader.FileMetadata(entry)
					});
				}
			}
			return new SyncPlan.TreeSyncPlanner.DirectoryListing
			{
				Entries = list.ToArray(),
				Filtered = matched
			};
		}

		public SyncPlan BuildPlan()
		{
			this.plan = new SyncPlan();
			// The whole local tree is read before planning starts and is then passed, with the
			// remote root, to the directory planner.
			this.PlanDirectory(LocalPath.Create(this.options.Source), this.remoteFiles.Root, new RemotePath(""), this.ListTree(LocalPath.Create(this.options.Source), new RemotePath("")));
			return this.plan;
		}

		/// <summary>
		/// Recurses into real subdirectories only. Directory links keep a default Children value
		/// with null Entries, so the tree is never followed through a link.
		/// </summary>
		private SyncPlan.TreeSyncPlanner.DirectoryListing ListTree(LocalPath localDir, RemotePath path)
		{
			SyncPlan.TreeSyncPlanner.DirectoryListing listing = this.ListLocalDirectory(localDir, path);
			for (int i = 0; i < listing.Entries.Length; i++)
			{
				if (listing.Entries[i].HasAttribute(FileAttributes.Directory))
				{
					if (!listing.Entries[i].HasAttribute(FileAttributes.ReparsePoint))
					{
						listing.Entries[i].Children = this.ListTree(localDir.Combine(listing.Entries[i].Name), path.Append(listing.Entries[i].Name));
					}
				}
			}
			return listing;
		}

		/// <summary>
		/// Returns the index the path receives in files. Example: with only the reserved slot
		/// present, Count is 1, so the first file gets index 1.
		/// </summary>
		private int AddFile(LocalPath path, long size)
		{
			int count = this.files.Count;
			this.files.Add(path);
			this.Stats.BytesCopied += size;
			this.Stats.FilesTotal++;
			return count;
		}

		/// <summary>
		/// Files and symlinks are deleted as single entries. With no filters at all, a directory
		/// goes in one recursive action; otherwise the remote subdirectory is passed to
		/// PlanRecursiveDeletion. item.Index must index parent.Subdirectories, as
		/// IndexRemoteEntries produces it. ItemKind.None plans nothing.
		/// </summary>
		private void PlanDeletion(SyncPlan.TreeSyncPlanner.ItemReference item, RemoteFileSet.RemoteDirectory parent, string path)
		{
			switch (item.Kind)
			{
			case SyncPlan.TreeSyncPlanner.ItemKind.File:
			case SyncPlan.TreeSyncPlanner.ItemKind.Symlink:
				this.plan.AddAction(SyncPlan.ActionType.DeleteTargetFile, path, 0);
				return;
			case SyncPlan.TreeSyncPlanner.ItemKind.Directory:
				if (this.options.FileFilters.IsNullOrEmpty<ExcludePattern>() && this.options.DirectoryFilters.IsNullOrEmpty<ExcludePattern>())
				{
					this.plan.AddAction(SyncPlan.ActionType.DeleteTargetDirectoryRecursively, path, 0);
					return;
				}
				this.PlanRecursiveDeletion(parent.Subdirectories[item.Index], path);
				return;
			default:
				return;
			}
		}

		/// <summary>
		/// Maps each remote name to its kind and its index within its own list. The comparer is
		/// case-sensitive, unlike the local indexes. On a duplicate name a later pass wins, so a
		/// symlink replaces a directory, which replaces a file. Example: file "x" at index 0 and
		/// directory "x" at index 2 leave "x" mapped to Directory, 2.
		/// </summary>
		private static Dictionary<string, SyncPlan.TreeSyncPlanner.ItemReference> IndexRemoteEntries(RemoteFileSet.RemoteDirectory directory)
		{
			Dictionary<string, SyncPlan.TreeSyncPlanner.ItemReference> dictionary = new Dictionary<string, SyncPlan.TreeSyncPlanner.ItemReference>();
			for (int i = 0; i < directory.Files.Count; i++)
			{
				dictionary[directory.Files[i].Name] = new SyncPlan.TreeSyncPlanner.ItemReference(SyncPlan.TreeSyncPlanner.ItemKind.File, i);
			}
			for (int j = 0; j < directory.Subdirectories.Count; j++)
			{
				dictionary[directory.Subdirectories[j].Name] = new SyncPlan.TreeSyncPlanner.ItemReference(SyncPlan.TreeSyncPlanner.ItemKind.Directory, j);
			}
			for (int k = 0; k < directory.Symlinks.Count; k++)
			{
				dictionary[directory.Symlinks[k].Name] = new SyncPlan.TreeSyncPlanner.ItemReference(SyncPlan.TreeSyncPlanner.ItemKind.Symlink, k);
			}
			return dictionary;
		}

		private SyncPlan plan;

		private TransferOptions options;

		private RemoteFileSet remoteFiles;

		private readonly ClockSettings clock;

		private readonly bool destinationMissing;

		private readonly IStoreProvider store;

		/// <summary>
		/// Written by ListLocalDirectory for every directory it reads, keyed by local full path and
		/// ignoring case.
		/// </summary>
		private Dictionary<string, SyncPlan.TreeSyncPlanner.FilterState> filterStates = new Dictionary<string, SyncPlan.TreeSyncPlanner.FilterState>(StringComparer.InvariantCultureIgnoreCase);

		/// <summary>
		/// Local paths to transfer, in the order AddFile numbers them; index 0 is the reserved
		/// empty path.
		/// </summary>
		public readonly List<LocalPath> files = new List<LocalPath>();

		private RemoteFileSet.RemoteDirectory emptyDirectory = new RemoteFileSet.RemoteDirectory(null, null);

		private struct FilterState
		{
			public FilterState(RemotePath filter, bool matched)
			{
				this.Filter = filter;
				this.Matched = matched;
			}

			public RemotePath Filter;

			public bool Matched;
		}

		private struct PlannedEntry
		{
			public bool HasAttribute(FileAttributes attribute)
			{
				return (this.Attributes & attribute) != 0;
			}

			public string Name;

			public FileAttributes Attributes;

			public DirectoryReader.FileMetadata Info;

			public SyncPlan.TreeSyncPlanner.DirectoryListing Children;
		}

		private struct ItemReference
		{
			public ItemReference(SyncPlan.TreeSyncPlanner.ItemKind kind, int index)
			{
				this.Kind = kind;
				this.Index = index;
			}

			public SyncPlan.TreeSyncPlanner.ItemKind Kind;

			public int Index;
		}

		private enum ItemKind
		{
			None,
			File,
			Directory,
			Symlink
		}

		private struct DirectoryListing
		{
			public SyncPlan.TreeSyncPlanner.PlannedEntry[] Entries;

			/// <summary>
			/// Holds the directory's own match result, not whether anything inside it was excluded.
			/// </summary>
			public bool Filtered;
		}
	}

	/// <summary>
	/// Closes one EnterDirectory call, either by removing an enter action that turned out to be
	/// unneeded or by appending the return to the parent.
	/// </summary>
	private class DirectoryScope : IDisposable
	{
		public DirectoryScope(SyncPlan plan, int actionCount)
		{
			this.plan = plan;
			this.actionCount = actionCount;
		}

		public void Dispose()
		{
			// Example: Enter a (count 1), then Enter b (count 2) with nothing inside. b's scope
			// finds Count 2 and removes its action; a's scope then finds Count 1 and removes its
			// enter too, so unused nested enters disappear.
			if (this.plan.Actions.Count == this.actionCount && this.plan.Actions[this.actionCount - 1].Action == SyncPlan.ActionType.EnterDirectory)
			{
				this.plan.Actions.RemoveAt(this.actionCount - 1);
				return;
			}
			// CreateAndEnterDirectory is never dropped, so empty directories are still created,
			// and they get a return like any scope with work inside.
			if (this.plan.Actions.Count >= this.actionCount)
			{
				this.plan.AddAction(SyncPlan.ActionType.GoToParentDirectory, null, 0);
				return;
			}
			// Fewer actions than when the scope opened means actions were removed past its enter
			// action, so the pairing is broken and planning stops.
			throw new Exception("DravidorSync directory scope underflow");
		}

		private SyncPlan plan;

		private int actionCount;
	}
}
