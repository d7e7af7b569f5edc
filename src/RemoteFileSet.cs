/*
 * Builds an in-memory tree of a remote directory listing from a stream of binary records.
 * ReadRemoteFileSet first reads a start record naming the root directory id. It then loops over
 * top-level records (directory bodies, read errors and symlink resolutions) until an end record
 * arrives. Directories and files are kept in lists indexed by id, so later records can refer to
 * earlier ones by number. Symlinks whose target is not yet known are parked as pending entries,
 * and a later record resolves each one into a subdirectory, a relative link or a file. Read errors
 * are raised through the Problem event and do not stop parsing.
 */
using ManagedLibSSH2.QuickSync;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

public class RemoteFileSet {
	public struct RemoteFileEntry {
		public int Id;
		public string Name;
		public int TimeOffset;
		public long Size;
		public override string ToString() => this.Name;
		/// <summary>
		/// Adds TimeOffset seconds to DirectoryReader.UnixEpoch and converts the result to a UTC
		/// file time.
		/// </summary>
		public DirectoryReader.FileMetadata ToMetadata () => new DirectoryReader.FileMetadata(this.Size, DirectoryReader.UnixEpoch.AddSeconds(TimeOffset).ToFileTimeUtc());
	}
	public class RemoteDirectory {
		public readonly string Name;
		public readonly RemoteDirectory Parent;
		public List<RemoteFileEntry> Files = new List<RemoteFileEntry>();
		public List<RemoteDirectory> Subdirectories = new List<RemoteDirectory>();
		public List<SymlinkEntry> Symlinks = new List<SymlinkEntry>();
		public RemoteDirectory (RemoteDirectory parent, string name) { this.Parent = parent; this.Name = name; }
		private void CollectPaths (List<string> paths, string prefix) {
			{
				// Depth-first: subdirectory paths come before this directory's own files, and
				// symlinks are left out. A root holding file "a" and subdirectory "d" with file
				// "b" yields "d/b" and then "a".
				foreach ( RemoteDirectory sub in this.Subdirectories ) sub.CollectPaths(paths, prefix + sub.Name + "/");
				foreach ( RemoteFileEntry file in this.Files ) paths.Add(prefix + file.Name);
			}
		}
		public string[] Paths {
			get {
				var p = new List<string>(); this.CollectPaths(p, "");
				return p.ToArray();
			}
		}
		/// <summary>
		/// Pre-order walk that includes this directory itself, built from nested iterators.
		/// </summary>
		public IEnumerable<RemoteDirectory> Descendants {
			get {
				yield return this;
				foreach ( RemoteDirectory sub in this.Subdirectories ) {
					foreach ( RemoteDirectory e in sub.Descendants ) yield return e;
				}
			}
		}
		/// <summary>
		/// The root has a null name, so its FullPath is null and its children's paths start without
		/// a prefix. Example: root → "src" → "lib" gives "src" and then "src/lib".
		/// </summary>
		public string FullPath => ( this.Parent?.Name != null ? this.Parent.FullPath + "/" + this.Name : this.Name );
		public override string ToString () => this.FullPath ?? "(root)";
		/// <summary>
		/// At the root FullPath is null, so the bare name is returned.
		/// </summary>
		public string CombinePath (string name) => string.IsNullOrEmpty(this.FullPath) ? name : this.FullPath + "/" + name;
		/// <summary>
		/// Each line starts with the depth in angle brackets. Files and symlinks are indented two
		/// spaces deeper, and each subdirectory recurses with level + 1.
		/// </summary>
		public void Dump (StreamWriter writer, string indent = "", int level = 1) {
			string text = this.FullPath ?? "/";
			writer.WriteLine(string.Format("<{0}>{1}{2} ({3}):", new object[] {level, indent, this.Name, text}));
			indent += "  ";
			foreach ( RemoteFileEntry file in this.Files ) writer.WriteLine(string.Format("{0}{1} (size={2}, time={3}, id={4})", new object[] {indent, file.Name, file.Size, file.TimeOffset, file.Id}));
			foreach ( SymlinkEntry link in this.Symlinks ) writer.WriteLine(indent + link.Name + " => " + link.Target + ( link.IsDirectory ? "(dir)" : "(file)" ));
			foreach ( RemoteDirectory sub in this.Subdirectories ) sub.Dump(writer, indent, level + 1);
		}
		public struct SymlinkEntry {
			public string Name;
			public bool IsDirectory;
			public string Target;
		}
	}

	/// <summary>
	/// A symlink announced inside a directory body before its resolution record arrives. A default
	/// entry (null Directory) marks an unused id.
	/// </summary>
	public struct PendingSymlink {
		public RemoteDirectory Directory;
		public string Name;
		public PendingSymlink (RemoteDirectory directory, string name) { this.Directory = directory; this.Name = name; }
	}

	public RemoteDirectory Root;

	internal class RemoteFileSetReader {
		public event System.Action<SyncWarning> Problem;

		private ProtocolReader reader;
		/// <summary>
		/// Subtracted from every raw file timestamp in ReadFileEntry.
		/// </summary>
		private readonly int timeBase;
		/// <summary>
		/// Indexed by the directory id from the stream. Slots stay null until that id is created.
		/// </summary>
		private List<RemoteDirectory> directories = new List<RemoteDirectory>();
		private List<PendingSymlink> pendingSymlinks = new List<PendingSymlink>();
		/// <summary>
		/// Maps file ids to their location, so that symlinks to files can later be turned into
		/// relative paths.
		/// </summary>
		private List<TargetFile> targetFiles = new List<TargetFile>();
		public RemoteFileSetReader (ProtocolReader reader, int timeBase) { this.reader = reader; this.timeBase = timeBase; }

		private void RegisterTargetFile (int id, RemoteDirectory directory, string name) {
			// Negative ids are not recorded. The list is padded with default entries, and a
			// repeated id overwrites the earlier entry.
			if ( id < 0 ) return;
			while ( id >= this.targetFiles.Count ) this.targetFiles.Add(default(TargetFile));
			this.targetFiles[id] = new TargetFile(directory, name);
		}

		/// <summary>
		/// If the id already exists, parent and name are ignored and the existing object is
		/// returned. With mustBeNew an existing id throws instead.
		/// </summary>
		private RemoteDirectory GetOrCreateDirectory (int id, RemoteDirectory parent, string name, bool mustBeNew = false) {
			while ( id >= this.directories.Count ) this.directories.Add((RemoteDirectory)null);
			if ( this.directories[id] != null ) {
				if ( mustBeNew ) throw new RemoteFileSetException(string.Format("Directory #{0} already has a body", id));
				return this.directories[id];
			}
			return this.directories[id] = new RemoteDirectory(parent, name);
		}

		private RemoteDirectory GetDirectory (int id) {
			// Only ids already created by GetOrCreateDirectory are accepted.
			if ( id < 0 || id >= this.directories.Count || this.directories[id] == null ) throw new RemoteFileSetException("Unexpected directory ID: " + id.ToString());
			return this.directories[id];
		}

		public RemoteFileSet ReadRemoteFileSet () {
			StatusCode record;
			if ( ( record = this.reader.ReadRecordType() ) != StatusCode.Status1 ) throw new RemoteFileSetException("Unexpected remote file set start: " + record);
			// The root gets a null parent and null name, which makes every path in the tree
			// relative to it.
			RemoteDirectory root = this.GetOrCreateDirectory(this.reader.ReadInt32(), null, null, false);
			for ( ; ; ) {
				if ( ( record = this.reader.ReadRecordType() ) == StatusCode.Status2 ) {
					int id = this.reader.ReadInt32();
					// The directory must already exist, as the root or through a subdirectory
					// entry in an earlier body.
					this.ReadDirectoryBody(this.GetDirectory(id));
				} else if ( record == StatusCode.Status3 ) {
					int id = this.reader.ReadInt32();
					int error = this.reader.ReadInt32();
					RemoteDirectory dir = this.GetDirectory(id);
					// Error code 2 on the root is skipped without a warning. Any other error, or
					// any error on another directory, raises Problem and parsing continues.
					if ( dir == root && error == 2 ) continue;
					this.Problem?.Invoke(new SyncWarning(QuickSyncWarningType.UnreadableRemoteDirectory, dir.FullPath, error));
				} else if ( record == StatusCode.Status15 || record == StatusCode.Status16 || record == StatusCode.Status13 || record == StatusCode.Status14 ) {
					int symlinkId = this.reader.ReadInt32();
					int targetId = this.reader.ReadInt32();
					// The symlink id must refer to a pending entry registered by a Status8 record
					// in some directory body.
					if ( symlinkId < 0 || symlinkId >= this.pendingSymlinks.Count || this.pendingSymlinks[symlinkId].Directory == null ) throw new RemoteFileSetException("Unexpected queued symlink ID: " + symlinkId.ToString());
					PendingSymlink link = this.pendingSymlinks[symlinkId];
					if ( record == StatusCode.Status16 ) {
						// Status16 turns the link into a real subdirectory under the link's name.
						// Because mustBeNew is set, the target id must not exist yet.
						RemoteDirectory sub = this.GetOrCreateDirectory(targetId, link.Directory, link.Name, true);
						link.Directory.Subdirectories.Add(sub);
					} else if ( record == StatusCode.Status15 ) {
						RemoteDirectory target = this.GetDirectory(targetId);
						// Prefixing "/" keeps root-relative paths valid: at the root, "/" + null
						// gives "/".
						link.Directory.Symlinks.Add(new RemoteDirectory.SymlinkEntry {Name = link.Name, IsDirectory = true, Target = SlashPath.GetRelativePath("/" + link.Directory.FullPath, "/" + target.FullPath, false)});
					} else if ( record == StatusCode.Status13 ) {
						// The target file must have been registered by an earlier file record with
						// a non-negative id.
						if ( targetId < 0 || targetId >= this.targetFiles.Count || this.targetFiles[targetId].Directory == null ) throw new RemoteFileSetException("Invalid target file ID: " + targetId.ToString());
						link.Directory.Symlinks.Add(new RemoteDirectory.SymlinkEntry {Name = link.Name, IsDirectory = false, Target = SlashPath.GetRelativePath("/" + link.Directory.FullPath, "/" + this.targetFiles[targetId].Path, false)});
					} else if ( record == StatusCode.Status14 ) {
						// Status14 must be followed at once by a file record, which is added as a
						// regular file under the link's directory.
						if ( this.reader.ReadRecordType() != StatusCode.Status5 ) throw new RemoteFileSetException("In-tree symlink not followed by file record");
						link.Directory.Files.Add(this.ReadFileEntry(link.Directory));
					}
				} else {
					if ( record == StatusCode.Status17 ) return new RemoteFileSet {Root = root};
					// Status4 carries a 32-bit value that is read and discarded.
					if ( record != StatusCode.Status4 ) throw new RemoteFileSetException("Unexpected root-level record in remote file set: " + record);
					this.reader.ReadInt32();
				}
			}
		}

		/// <summary>
		/// Reads entries until a record it does not handle arrives. That record must be Status12,
		/// otherwise the body is rejected.
		/// </summary>
		private void ReadDirectoryBody (RemoteDirectory directory) {
			StatusCode record;
			for ( ; ; ) {
				if ( ( record = this.reader.ReadRecordType() ) == StatusCode.Status5 ) directory.Files.Add(this.ReadFileEntry(directory));
				else if ( record == StatusCode.Status8 ) {
					int key = this.reader.ReadInt32(); var name = this.reader.ReadString();
					while ( key >= this.pendingSymlinks.Count ) this.pendingSymlinks.Add(default(PendingSymlink));
					this.pendingSymlinks[key] = new PendingSymlink(directory, name);
				} else if ( record == StatusCode.Status7 ) {
					// The target directory must already exist. Its path is stored relative to this
					// directory.
					int id = this.reader.ReadInt32(); var name = this.reader.ReadString(); var target = this.GetDirectory(id);
					directory.Symlinks.Add(new RemoteDirectory.SymlinkEntry { IsDirectory = true, Name = name, Target = SlashPath.GetRelativePath("/" + directory.FullPath, "/" + target.FullPath, false) });
				} else if ( record == StatusCode.Status6 ) {
					int key = this.reader.ReadInt32(); var name = this.reader.ReadString();
					// mustBeNew is false, so an id created earlier is reused as is and keeps its
					// original parent and name.
					RemoteDirectory sub = this.GetOrCreateDirectory(key, directory, name, false);
					directory.Subdirectories.Add(sub);
				} else if ( record == StatusCode.Status9 ) {
					int error = this.reader.ReadInt32();
					string name = this.reader.ReadString();
					this.Problem?.Invoke(new SyncWarning(QuickSyncWarningType.UnreadableSourceSymlink, directory.CombinePath(name), error));
				} else if ( record == StatusCode.Status11 || record == StatusCode.Status10 ) {
					string name = this.reader.ReadString();
					string target = this.reader.ReadString();
					// Status10 and Status11 carry the link text itself, which is stored unchanged.
					// Status11 marks a directory link.
					directory.Symlinks.Add(new RemoteDirectory.SymlinkEntry {Name = name, Target = target, IsDirectory = record == StatusCode.Status11});
				} else {
					break;
				}
			}
			if ( record != StatusCode.Status12 ) throw new RemoteFileSetException("Unexpected directory entry in remote file set: " + record);
		}

		private RemoteFileEntry ReadFileEntry (RemoteDirectory directory) {
			// The initializer is evaluated left to right, so the stream order is Int64 size, Int32
			// time, Int32 id, then name. A raw time of 1000 with timeBase 400 gives TimeOffset
			// 600.
			var i = new RemoteFileEntry { Size = this.reader.ReadInt64(), TimeOffset = this.reader.ReadInt32() - this.timeBase, Id = this.reader.ReadInt32(), Name = this.reader.ReadString() };
			this.RegisterTargetFile(i.Id, directory, i.Name);
			return i;
		}

		public class RemoteFileSetException : Exception { public RemoteFileSetException (string message) : base(message) { } }

		private struct TargetFile {
			public readonly RemoteDirectory Directory;
			public readonly string Name;
			/// <summary>
			/// Relative to the root, through CombinePath.
			/// </summary>
			public string Path => this.Directory.CombinePath(this.Name);
			public TargetFile (RemoteDirectory directory, string name) { this.Directory = directory; this.Name = name; }
		}
	}

}
