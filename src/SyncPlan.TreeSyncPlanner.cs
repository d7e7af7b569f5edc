/*
 * Plans an upload by walking a local directory listing against a snapshot of the remote tree.
 * PlanDirectory pairs local entries with remote ones by name, adding symlink, transfer and
 * deletion actions inside nested plan.EnterDirectory scopes and recursing into subdirectories.
 * Each match removes its name from an index, so whatever remains is remote-only and can be deleted
 * afterwards. PlanRecursiveDeletion removes a remote subtree bottom-up, issuing each directory's
 * removal after its contents.
 */
using ManagedLibSSH2.QuickSync;
using System;
using System.Collections.Generic;
using System.IO;

internal partial class SyncPlan
{
	public partial class TreeSyncPlanner
	{
		//Plans the upload of one local directory over its remote counterpart
		private void PlanDirectory(LocalPath localDir, RemoteFileSet.RemoteDirectory remoteDir, RemotePath path, SyncPlan.TreeSyncPlanner.DirectoryListing listing)
		{
			if (this.clock != null)
			{
				this.clock.Files = this.files;
			}
			// Name-to-entry index of the remote directory. Entries matched below are removed from
			// it, leaving only names with no local counterpart.
			Dictionary<string, SyncPlan.TreeSyncPlanner.ItemReference> remoteEntries = SyncPlan.TreeSyncPlanner.IndexRemoteEntries(remoteDir);
			foreach (SyncPlan.TreeSyncPlanner.PlannedEntry entry in listing.Entries)
			{
				LocalPath localPath = localDir.Combine(entry.Name);
				// Reparse points are tested first, so a symlinked directory is planned as a
				// symlink and not recursed into.
				SyncPlan.TreeSyncPlanner.ItemKind kind = entry.HasAttribute(FileAttributes.ReparsePoint) ? SyncPlan.TreeSyncPlanner.ItemKind.Symlink : (entry.HasAttribute(FileAttributes.Directory) ? SyncPlan.TreeSyncPlanner.ItemKind.Directory : SyncPlan.TreeSyncPlanner.ItemKind.File);
				SyncPlan.TreeSyncPlanner.ItemReference remote;
				bool existsRemotely = remoteEntries.TryGetValue(entry.Name, out remote);
				if (existsRemotely)
				{
					remoteEntries.Remove(entry.Name);
					// A remote entry of another kind is deleted and the local one is planned as
					// new, for example a remote file where a local directory now exists.
					if (remote.Kind != kind)
					{
						this.PlanDeletion(remote, remoteDir, entry.Name);
						existsRemotely = false;
					}
				}

				if (kind == SyncPlan.TreeSyncPlanner.ItemKind.Symlink)
				{
					KeyValuePair<string, bool> target;
					try
					{
						target = SymlinkResolver.Resolve(localPath.FullPath);
					}
					catch (Exception ex)
					{
						this.ReportWarning(new SyncWarning(QuickSyncWarningType.CannotStatLocalSymlink, localPath.FullPath, 0), ex);
						continue;
					}
					// Key is the link target. A false Value skips the link with the same warning
					// as a failed resolve.
					if (!target.Value)
					{
						this.ReportWarning(new SyncWarning(QuickSyncWarningType.CannotStatLocalSymlink, localPath.FullPath, 0), null);
						continue;
					}
					// The link counts as unchanged if the remote link already has the same target,
					// or if under LocalCache the cache records that target.
					if (existsRemotely && remoteDir.Symlinks[remote.Index].Target == target.Key)
					{
						continue;
					}
					if (this.options.OverwriteTrigger == QuickSyncOverwriteTrigger.LocalCache && this.clock != null && this.clock.GetSymlink(localPath) == target.Key)
					{
						continue;
					}
					// The action text carries the remote link path and its target, separated by a
					// newline.
					this.plan.AddAction(SyncPlan.ActionType.CreateRemoteSymlink, path.Append(entry.Name).Path + "\n" + target.Key, 0);
				}
				else if (kind == SyncPlan.TreeSyncPlanner.ItemKind.Directory)
				{
					// A directory counts as existing only if it matched remotely and the
					// destination as a whole is present. A new one is planned against
					// emptyDirectory, so all its children become new.
					using (this.plan.EnterDirectory(entry.Name, existsRemotely && !this.destinationMissing, entry.Info.TimestampSeconds))
					{
						this.PlanDirectory(localPath, existsRemotely ? remoteDir.Subdirectories[remote.Index] : this.emptyDirectory, path.Append(entry.Name), entry.Children);
					}
				}
				else
				{
					bool upToDate;
					DirectoryReader.FileMetadata cached;
					// LocalCache with no cache falls through to the default case, which compares
					// against the remote file's metadata.
					switch (this.options.OverwriteTrigger)
					{
						case QuickSyncOverwriteTrigger.Always:
							upToDate = false;
							break;
						case QuickSyncOverwriteTrigger.OnlyIfMissing:
							// OnlyIfMissing treats any remote file of the same name as up to date,
							// whatever its contents.
							upToDate = existsRemotely;
							break;
						case QuickSyncOverwriteTrigger.LocalCache when this.clock != null:
							upToDate = this.clock.TryGet(localPath, out cached) && DirectoryReader.FileMetadata.AreEqual(cached, entry.Info);
							break;
						default:
							upToDate = existsRemotely && DirectoryReader.FileMetadata.AreEqual(remoteDir.Files[remote.Index].ToMetadata(), entry.Info);
							break;
					}
					if (upToDate)
					{
						this.Stats.FilesUpToDate++;
						this.Stats.BytesSkipped += entry.Info.Size;
					}
					else
					{
						// The action's number is the value AddFile returns for the queued local
						// file.
						this.plan.AddAction(SyncPlan.ActionType.TransferFile, entry.Name, this.AddFile(localPath, entry.Info.Size));
					}
				}
			}

			if ((this.options.Flags & SyncFlags.DeleteExtraFiles) != 0)
			{
				foreach (KeyValuePair<string, SyncPlan.TreeSyncPlanner.ItemReference> leftover in remoteEntries)
				{
					// A remote-only directory is deleted when its full remote path matches the
					// directory filters. Remote-only files and links are deleted only if the
					// listing is marked Filtered and the bare name matches the file filters, so an
					// unfiltered listing deletes no leftover files here.
					bool matches = leftover.Value.Kind == SyncPlan.TreeSyncPlanner.ItemKind.Directory ? base.MatchesFilter(path.Append(leftover.Key).Path, this.options.DirectoryFilters) : (listing.Filtered && base.MatchesFilter(leftover.Key, this.options.FileFilters));
					if (matches)
					{
						this.PlanDeletion(leftover.Value, remoteDir, leftover.Key);
					}
				}
			}
		}

		//Deletes the files of a remote directory that pass the filters, then the directory if it is left empty
		private void PlanRecursiveDeletion(RemoteFileSet.RemoteDirectory dir, string name)
		{
			// The directory is entered as existing, with timestamp 0.
			using (this.plan.EnterDirectory(name, true, 0))
			{
				foreach (RemoteFileSet.RemoteFileEntry file in dir.Files)
				{
					if (base.MatchesFilter(file.Name, this.options.FileFilters))
					{
						this.plan.AddAction(SyncPlan.ActionType.DeleteTargetFile, file.Name, 0);
					}
				}
				foreach (RemoteFileSet.RemoteDirectory.SymlinkEntry link in dir.Symlinks)
				{
					if (base.MatchesFilter(link.Name, this.options.FileFilters))
					{
						this.plan.AddAction(SyncPlan.ActionType.DeleteTargetFile, link.Name, 0);
					}
				}
				foreach (RemoteFileSet.RemoteDirectory subdirectory in dir.Subdirectories)
				{
					// Subdirectories are matched by full path, files and links by name;
					// subdirectories that do not match stay untouched.
					if (base.MatchesFilter(subdirectory.FullPath, this.options.DirectoryFilters))
					{
						this.PlanRecursiveDeletion(subdirectory, subdirectory.Name);
					}
				}
			}
			// This is issued after leaving the directory's scope, so it lands in the parent after
			// every deletion inside it.
			this.plan.AddAction(SyncPlan.ActionType.DeleteEmptyTargetDirectory, name, 0);
		}
	}
}
