// DravidorSync v1.2: the remote side of SmarTTY's directory synchronization (RemoteSyncSession).
// SmarTTY builds it on the remote machine:
//   g++ DravidorSync.cpp -O3 -o DravidorSync-v1.2 -std=c++11 | -DUSE_REGEX_H  [-D_FILE_OFFSET_BITS=64]
// It talks on stdin/stdout: integers are 32-bit little-endian, a string is its length followed by UTF-8 bytes.
// Problems are written to stderr, one line each; SmarTTY shows them as warnings.

#include <sys/types.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <algorithm>
#include <deque>
#include <map>
#include <string>
#include <vector>
#ifdef USE_REGEX_H
#include <regex.h>
#else
#include <regex>
#endif

using std::string;

static const char Banner[] = "DravidorSync v1.2 Ready\n";
static const int32_t MaxBlock = 64 * 1024 * 1024;

enum ListingRecord
{
	RootDirectory = 1, DirectoryBody = 2, UnreadableDirectory = 3,
	File = 5, Subdirectory = 6, LinkToKnownDirectory = 7, PendingLink = 8, BadLink = 9,
	FileLink = 10, DirectoryLink = 11, EndOfDirectory = 12,
	LinkResolvedToFile = 13, LinkResolvedToCopy = 14, LinkResolvedToDirectory = 15, LinkResolvedToNewDirectory = 16,
	EndOfListing = 17
};

enum UploadCommand
{
	CreateDirectory = 1, EnterDirectory = 2, GoToParent = 3, SendFile = 4, DeleteFile = 5,
	DeleteEmptyDirectory = 6, DeleteDirectoryTree = 7, CreateSymlink = 8, PrintMessage = 9, EndOfCommands = 10
};

enum { PreserveAttributes = 1 };
enum { FailedAction = 1, Acknowledgment = 2 };

static bool WriteAll(int fd, const void *data, size_t size)
{
	const char *p = (const char *)data;
	while (size)
	{
		ssize_t done = write(fd, p, size);
		if (done < 0 && errno == EINTR)
			continue;
		if (done <= 0)
			return false;
		p += done;
		size -= done;
	}
	return true;
}

static void Warn(const string &what, const string &path, int err = 0)
{
	string line = "DravidorSync: " + what + (path.empty() ? "" : " " + path);
	if (err)
		line += string(": ") + strerror(err);
	line += "\n";
	WriteAll(2, line.data(), line.size());
}

static void Fatal(const string &what)
{
	Warn(what, "");
	exit(1);
}

class Input
{
	char buffer[65536];
	size_t position, count;

public:
	Input() : position(0), count(0) {}

	void Read(void *data, size_t size)
	{
		char *p = (char *)data;
		while (size)
		{
			if (position == count)
			{
				ssize_t done = read(0, buffer, sizeof(buffer));
				if (done < 0 && errno == EINTR)
					continue;
				if (done <= 0)
					Fatal("unexpected end of input");
				position = 0;
				count = done;
			}
			size_t chunk = std::min(size, count - position);
			memcpy(p, buffer + position, chunk);
			position += chunk;
			p += chunk;
			size -= chunk;
		}
	}

	int Byte()
	{
		unsigned char b;
		Read(&b, 1);
		return b;
	}

	int32_t Int()
	{
		unsigned char b[4];
		Read(b, 4);
		return (int32_t)((uint32_t)b[0] | (uint32_t)b[1] << 8 | (uint32_t)b[2] << 16 | (uint32_t)b[3] << 24);
	}

	string Str()
	{
		int32_t size = Int();
		if (size < 0 || size > MaxBlock)
			Fatal("invalid string length in input");
		string s(size, '\0');
		if (size)
			Read(&s[0], size);
		return s;
	}
};

class Output
{
	std::vector<char> buffer;

public:
	void Put(const void *data, size_t size)
	{
		buffer.insert(buffer.end(), (const char *)data, (const char *)data + size);
		if (buffer.size() >= 65536)
			Flush();
	}

	void Byte(int value)
	{
		char c = (char)value;
		Put(&c, 1);
	}

	void Int(uint32_t value)
	{
		unsigned char b[4];
		for (int i = 0; i < 4; i++)
			b[i] = (unsigned char)(value >> (8 * i));
		Put(b, 4);
	}

	void Int64(uint64_t value)
	{
		Int((uint32_t)value);
		Int((uint32_t)(value >> 32));
	}

	void Str(const string &s)
	{
		Int((uint32_t)s.size());
		Put(s.data(), s.size());
	}

	void Flush()
	{
		if (!buffer.empty() && !WriteAll(1, &buffer[0], buffer.size()))
			exit(1);
		buffer.clear();
	}
};

// Include/exclude rules as RemoteSyncer.ShouldInclude applies them: the first matching rule decides,
// a path no rule matches is excluded, and no rules at all include everything.
class Filter
{
	std::vector<bool> include;
#ifdef USE_REGEX_H
	std::vector<regex_t *> rules;
#else
	std::vector<std::regex *> rules;
#endif
	bool broken;

public:
	Filter() : broken(false) {}

	bool Add(bool isInclude, const string &expression)
	{
#ifdef USE_REGEX_H
		regex_t *rule = new regex_t;
		if (regcomp(rule, expression.c_str(), REG_EXTENDED | REG_NOSUB))
		{
			delete rule;
			rule = NULL;
		}
#else
		std::regex *rule = NULL;
		try
		{
			rule = new std::regex(expression, std::regex::ECMAScript | std::regex::nosubs);
		}
		catch (std::regex_error &)
		{
		}
#endif
		if (!rule)
		{
			// The client filters again; listing more than it wants is harmless, losing entries is not.
			Warn("ignoring the filters: cannot parse", expression);
			broken = true;
			return false;
		}
		rules.push_back(rule);
		include.push_back(isInclude);
		return true;
	}

	bool Matches(const string &path) const
	{
		if (rules.empty() || broken || path.empty())
			return true;
		for (size_t i = 0; i < rules.size(); i++)
		{
#ifdef USE_REGEX_H
			if (!regexec(rules[i], path.c_str(), 0, NULL, 0))
#else
			if (std::regex_search(path, *rules[i]))
#endif
				return include[i];
		}
		return false;
	}
};

static string Join(const string &dir, const string &name)
{
	if (!name.empty() && name[0] == '/')
		return name;
	if (!dir.empty() && dir[dir.size() - 1] == '/')
		return dir + name;
	return dir + "/" + name;
}

static int ListNames(const string &path, std::vector<string> &names)
{
	DIR *dir = opendir(path.c_str());
	if (!dir)
		return errno;
	struct dirent *entry;
	while ((entry = readdir(dir)) != NULL)
	{
		if (strcmp(entry->d_name, ".") && strcmp(entry->d_name, ".."))
			names.push_back(entry->d_name);
	}
	closedir(dir);
	std::sort(names.begin(), names.end());
	return 0;
}

static int ReadLink(const string &path, string &target)
{
	std::vector<char> buffer(256);
	for (;;)
	{
		ssize_t done = readlink(path.c_str(), &buffer[0], buffer.size());
		if (done < 0)
			return errno;
		if ((size_t)done < buffer.size())
		{
			target.assign(&buffer[0], done);
			return 0;
		}
		buffer.resize(buffer.size() * 2);
	}
}

static int MakePath(const string &path)
{
	struct stat st;
	if (!stat(path.c_str(), &st))
		return S_ISDIR(st.st_mode) ? 0 : ENOTDIR;
	size_t slash = path.find_last_of('/');
	if (slash != string::npos && slash > 0)
	{
		int err = MakePath(path.substr(0, slash));
		if (err)
			return err;
	}
	return mkdir(path.c_str(), 0777) && errno != EEXIST ? errno : 0;
}

static int RemoveTree(const string &path)
{
	struct stat st;
	if (lstat(path.c_str(), &st))
		return errno == ENOENT ? 0 : errno;
	if (!S_ISDIR(st.st_mode))
		return unlink(path.c_str()) ? errno : 0;
	std::vector<string> names;
	int err = ListNames(path, names);
	for (size_t i = 0; i < names.size(); i++)
	{
		int childErr = RemoveTree(Join(path, names[i]));
		if (!err)
			err = childErr;
	}
	if (rmdir(path.c_str()) && !err)
		err = errno;
	return err;
}

// Sends the listing of a remote tree. A directory is announced (record 6, or 16 for an expanded link) before its
// body (2 ... 12) or its error (3). For downloads, links to directories already announced become record 7; other
// links become pending (8) and are resolved once the tree is listed: to a listed file (13) or directory (15), or,
// for targets outside the listing, to a copy of the file (14 + 5) or a new directory listed under the link's name (16).
// For uploads the remote side is the target, so its links are reported as they are (10, 11).
class Scanner
{
	typedef std::pair<dev_t, ino_t> NodeKey;
	struct Directory
	{
		int id;
		string path, relativePath;
	};
	struct Link
	{
		int key;
		string path, relativePath, name;
		struct stat target;
	};

	Output &out;
	const Filter &directoryFilter, &fileFilter;
	bool upload;
	std::deque<Directory> queue;
	std::vector<Link> pending;
	std::map<NodeKey, int> knownDirectories, knownFiles;
	int directoryCount, linkCount;

	static NodeKey Key(const struct stat &st) { return NodeKey(st.st_dev, st.st_ino); }

	void Enqueue(int id, const string &path, const string &relativePath)
	{
		Directory d = { id, path, relativePath };
		queue.push_back(d);
	}

	void SendFile(const struct stat &st, int id, const string &name)
	{
		out.Byte(File);
		out.Int64(st.st_size);
		out.Int((uint32_t)st.st_mtime);
		out.Int(id);
		out.Str(name);
	}

	void AddLink(const string &name, const string &path, const string &relativePath, bool filesIncluded)
	{
		struct stat target;
		int err = stat(path.c_str(), &target) ? errno : 0;
		bool isDirectory = !err && S_ISDIR(target.st_mode);
		if (isDirectory ? !directoryFilter.Matches(relativePath) : !(filesIncluded && fileFilter.Matches(name)))
			return;
		string text;
		if (upload && (err = ReadLink(path, text)) == 0)
		{
			out.Byte(isDirectory ? DirectoryLink : FileLink);
			out.Str(name);
			out.Str(text);
		}
		else if (err)
		{
			out.Byte(BadLink);
			out.Int(err);
			out.Str(name);
		}
		else if (isDirectory && knownDirectories.count(Key(target)))
		{
			out.Byte(LinkToKnownDirectory);
			out.Int(knownDirectories[Key(target)]);
			out.Str(name);
		}
		else if (isDirectory || S_ISREG(target.st_mode))
		{
			Link link = { linkCount++, path, relativePath, name, target };
			pending.push_back(link);
			out.Byte(PendingLink);
			out.Int(link.key);
			out.Str(name);
		}
	}

	void ListDirectory(const Directory &dir)
	{
		std::vector<string> names;
		int err = ListNames(dir.path, names);
		if (err)
		{
			out.Byte(UnreadableDirectory);
			out.Int(dir.id);
			out.Int(err);
			return;
		}

		bool filesIncluded = directoryFilter.Matches(dir.relativePath.empty() ? "." : dir.relativePath + "/.");
		out.Byte(DirectoryBody);
		out.Int(dir.id);
		for (size_t i = 0; i < names.size(); i++)
		{
			const string &name = names[i];
			string path = Join(dir.path, name), relativePath = dir.relativePath.empty() ? name : dir.relativePath + "/" + name;
			struct stat st;
			if (lstat(path.c_str(), &st))
			{
				Warn("cannot stat", path, errno);
				continue;
			}
			if (S_ISLNK(st.st_mode))
				AddLink(name, path, relativePath, filesIncluded);
			else if (S_ISDIR(st.st_mode))
			{
				if (!directoryFilter.Matches(relativePath))
					continue;
				std::map<NodeKey, int>::iterator known = knownDirectories.find(Key(st));
				if (known != knownDirectories.end())
				{
					out.Byte(LinkToKnownDirectory);
					out.Int(known->second);
					out.Str(name);
					continue;
				}
				int id = directoryCount++;
				knownDirectories[Key(st)] = id;
				out.Byte(Subdirectory);
				out.Int(id);
				out.Str(name);
				Enqueue(id, path, relativePath);
			}
			else if (S_ISREG(st.st_mode) && filesIncluded && fileFilter.Matches(name))
			{
				int id = (int)files.size();
				files.push_back(path);
				knownFiles[Key(st)] = id;
				SendFile(st, id, name);
			}
		}
		out.Byte(EndOfDirectory);
	}

	void ResolveLinks()
	{
		std::vector<Link> links;
		links.swap(pending);
		for (size_t i = 0; i < links.size(); i++)
		{
			const Link &link = links[i];
			bool isDirectory = S_ISDIR(link.target.st_mode);
			std::map<NodeKey, int> &known = isDirectory ? knownDirectories : knownFiles;
			std::map<NodeKey, int>::iterator found = known.find(Key(link.target));
			if (found != known.end())
			{
				out.Byte(isDirectory ? LinkResolvedToDirectory : LinkResolvedToFile);
				out.Int(link.key);
				out.Int(found->second);
			}
			else if (isDirectory)
			{
				int id = directoryCount++;
				knownDirectories[Key(link.target)] = id;
				out.Byte(LinkResolvedToNewDirectory);
				out.Int(link.key);
				out.Int(id);
				Enqueue(id, link.path, link.relativePath);
			}
			else
			{
				int id = (int)files.size();
				files.push_back(link.path);
				out.Byte(LinkResolvedToCopy);
				out.Int(link.key);
				out.Int(id);
				SendFile(link.target, id, link.name);
			}
		}
	}

public:
	std::vector<string> files;

	Scanner(Output &out, const Filter &directoryFilter, const Filter &fileFilter, bool upload)
		: out(out), directoryFilter(directoryFilter), fileFilter(fileFilter), upload(upload), directoryCount(1), linkCount(0)
	{
	}

	void Run(const string &root)
	{
		out.Byte(RootDirectory);
		out.Int(0);
		struct stat st;
		int err = stat(root.c_str(), &st) ? errno : S_ISDIR(st.st_mode) ? 0 : ENOTDIR;
		if (err)
		{
			out.Byte(UnreadableDirectory);
			out.Int(0);
			out.Int(err);
		}
		else
		{
			knownDirectories[Key(st)] = 0;
			Enqueue(0, root, "");
		}

		while (!queue.empty() || !pending.empty())
		{
			while (!queue.empty())
			{
				Directory dir = queue.front();
				queue.pop_front();
				ListDirectory(dir);
			}
			ResolveLinks();
		}
		out.Byte(EndOfListing);
		out.Flush();
	}
};

// Download: the client sends the block size and the IDs of the files it wants. Each file goes back as
// {id, error, mtime}; with no error, chunks {length, bytes} of at most one block follow, ended by a 0 length.
static void SendFiles(Input &in, Output &out, const std::vector<string> &files)
{
	int32_t blockSize = in.Int(), byteCount = in.Int();
	if (blockSize <= 0 || blockSize > MaxBlock || byteCount < 0 || byteCount % 4)
		Fatal("invalid file request");
	std::vector<int32_t> ids(byteCount / 4);
	for (size_t i = 0; i < ids.size(); i++)
		ids[i] = in.Int();

	std::vector<char> buffer(blockSize);
	for (size_t i = 0; i < ids.size(); i++)
	{
		int32_t id = ids[i];
		int fd = -1, err = 0;
		struct stat st;
		if (id < 0 || id >= (int32_t)files.size())
			err = EINVAL;
		else if ((fd = open(files[id].c_str(), O_RDONLY)) < 0 || fstat(fd, &st))
			err = errno;
		else if (!S_ISREG(st.st_mode))
			err = S_ISDIR(st.st_mode) ? EISDIR : EINVAL;
		out.Int(id);
		out.Int(err);
		out.Int(err ? 0 : (uint32_t)st.st_mtime);
		if (!err)
		{
			for (;;)
			{
				ssize_t done = read(fd, &buffer[0], buffer.size());
				if (done < 0 && errno == EINTR)
					continue;
				if (done < 0)
					Warn("cannot read", files[id], errno);
				if (done <= 0)
					break;
				out.Int((uint32_t)done);
				out.Put(&buffer[0], done);
			}
			out.Int(0);
		}
		if (fd >= 0)
			close(fd);
	}
	out.Int(0x454E4F44);	// "DONE"
	out.Flush();
}

static int ReceiveFile(Input &in, const string &path, int32_t mtime, int32_t mode, bool preserve, bool active, std::vector<char> &buffer)
{
	int fd = -1, err = 0;
	if (active)
	{
		fd = open(path.c_str(), O_WRONLY | O_CREAT | O_TRUNC, mode & 0777);
		if (fd < 0 && (errno == EACCES || errno == ETXTBSY) && !unlink(path.c_str()))
			fd = open(path.c_str(), O_WRONLY | O_CREAT | O_TRUNC, mode & 0777);
		if (fd < 0)
			err = errno;
	}
	for (;;)
	{
		int32_t size = in.Int();
		if (size < 0 || size > MaxBlock)
			Fatal("invalid chunk size in input");
		if (!size)
			break;
		if (buffer.size() < (size_t)size)
			buffer.resize(size);
		in.Read(&buffer[0], size);
		if (fd >= 0 && !err && !WriteAll(fd, &buffer[0], size))
			err = errno;
	}
	if (fd >= 0 && close(fd) && !err)
		err = errno;
	// The mtime is always kept (the next sync compares it); PreserveAttributes also sets the exact mode
	if (fd >= 0 && !err)
	{
		struct timeval times[2];
		times[0].tv_sec = times[1].tv_sec = mtime;
		times[0].tv_usec = times[1].tv_usec = 0;
		if ((preserve && chmod(path.c_str(), mode & 07777)) || utimes(path.c_str(), times))
			err = errno;
	}
	return err;
}

// Upload: carries out the commands relative to the current directory. A failed command is reported as
// {1, command index, errno}; the commands inside a directory that could not be entered are skipped.
static int RunCommands(Input &in, Output &out, const string &root, int flags)
{
	int err = MakePath(root);
	if (err)
		Warn("cannot create", root, err);
	string current = root;
	std::vector<string> stack;
	std::vector<char> buffer;
	int skipDepth = 0;
	for (int32_t index = 0;; index++)
	{
		int command = in.Byte();
		err = 0;
		if (command == EndOfCommands)
			break;
		int32_t mtime = 0, mode = 0;
		if (command == SendFile)
		{
			mtime = in.Int();
			mode = in.Int();
		}
		string argument = command == GoToParent ? "" : in.Str(), path = Join(current, argument);
		bool active = skipDepth == 0;
		switch (command)
		{
		case CreateDirectory:
		case EnterDirectory:
		{
			struct stat st;
			if (!active)
				skipDepth++;
			else if (command == CreateDirectory && mkdir(path.c_str(), 0777) && errno != EEXIST)
				err = errno;
			else if (stat(path.c_str(), &st))
				err = errno;
			else if (!S_ISDIR(st.st_mode))
				err = ENOTDIR;
			if (active && err)
				skipDepth = 1;
			else if (active)
			{
				stack.push_back(current);
				current = path;
			}
			break;
		}
		case GoToParent:
			if (skipDepth)
				skipDepth--;
			else if (!stack.empty())
			{
				current = stack.back();
				stack.pop_back();
			}
			break;
		case SendFile:
			err = ReceiveFile(in, path, mtime, mode, (flags & PreserveAttributes) != 0, active, buffer);
			break;
		case DeleteFile:
			if (active && unlink(path.c_str()) && errno != ENOENT)
				err = errno;
			break;
		case DeleteEmptyDirectory:
			if (active && rmdir(path.c_str()))
				err = errno;
			break;
		case DeleteDirectoryTree:
			if (active)
				err = RemoveTree(path);
			break;
		case CreateSymlink:
		{
			string target = in.Str();
			if (active)
			{
				unlink(path.c_str());
				if (symlink(target.c_str(), path.c_str()))
					err = errno;
			}
			break;
		}
		case PrintMessage:
		{
			string line = argument + "\n";
			WriteAll(2, line.data(), line.size());
			break;
		}
		default:
			Fatal("unknown command in input");
		}
		if (err)
		{
			out.Int(FailedAction);
			out.Int(index);
			out.Int(err);
			out.Flush();
		}
	}
	out.Int(Acknowledgment);
	out.Flush();
	return 0;
}

// Run by SmarTTY after building: fails when the regular expressions or the file system calls do not work,
// so that SmarTTY can try the other build options.
static int SelfTest()
{
	const char *failure = NULL;
	Filter none, rules;
	// Rules in the forms Wildcards.ToRegex writes ("-*.o;build-out/*") and a plain unanchored one.
	if (!rules.Add(false, "^(.*\\.o|build\\-out\\/.*)$") || !rules.Add(true, "src|\\.cpp$"))
		failure = "cannot compile regular expressions";
	else if (!none.Matches("x") || rules.Matches("src/x.o") || rules.Matches("build-out/src") || !rules.Matches("a/src/b")
		|| !rules.Matches("main.cpp") || rules.Matches("main.c") || rules.Matches("main.cpp.o"))
		failure = "regular expressions do not match as expected";

	const char *tmp = getenv("TMPDIR");
	string pattern = string(tmp && *tmp ? tmp : "/tmp") + "/DravidorSync-selftest-XXXXXX";
	std::vector<char> name(pattern.begin(), pattern.end());
	name.push_back('\0');
	if (!failure && !mkdtemp(&name[0]))
		failure = "cannot create a temporary directory";
	else if (!failure)
	{
		string root = &name[0], file = root + "/a/b/file.txt", target;
		std::vector<string> names;
		char data[8] = { 0 };
		struct stat st;
		int fd = MakePath(root + "/a/b") ? -1 : open(file.c_str(), O_WRONLY | O_CREAT | O_EXCL, 0644);
		bool written = fd >= 0 && WriteAll(fd, "hello", 5) && !close(fd);
		if (!written || symlink("b/file.txt", (root + "/a/link").c_str()) || ListNames(root + "/a", names) || names.size() != 2
			|| names[1] != "link" || ReadLink(root + "/a/link", target) || target != "b/file.txt" || stat((root + "/a/link").c_str(), &st)
			|| st.st_size != 5 || (fd = open((root + "/a/link").c_str(), O_RDONLY)) < 0 || read(fd, data, sizeof(data)) != 5 || close(fd)
			|| strcmp(data, "hello"))
			failure = "file system operations do not work";
		if (RemoveTree(root) || !lstat(root.c_str(), &st))
			failure = "cannot remove a temporary directory";
	}

	if (failure)
	{
		Warn("self-test failed:", failure);
		return 1;
	}
	printf("DravidorSync v1.2 self-test passed\n");
	return 0;
}

int main(int argc, char **argv)
{
	if (argc > 1 && !strcmp(argv[1], "--selftest"))
		return SelfTest();
	if (argc > 1)
	{
		fprintf(stderr, "Usage: %s [--selftest]\nRun by SmarTTY; speaks the DravidorSync v1.2 protocol on stdin/stdout.\n", argv[0]);
		return 1;
	}

	Input in;
	Output out;
	out.Put(Banner, sizeof(Banner) - 1);
	out.Flush();

	int mode = in.Byte();
	if (mode == 2)	// upload without a listing
		return RunCommands(in, out, in.Str(), 0);
	if (mode != 0 && mode != 1)
		Fatal("unknown session mode in input");

	int32_t flags = in.Int(), directoryRules = in.Int(), fileRules = in.Int();
	string root = in.Str();
	while (root.size() > 1 && root[root.size() - 1] == '/')
		root.erase(root.size() - 1);
	Filter directoryFilter, fileFilter;
	for (int32_t i = 0; i < directoryRules + fileRules; i++)
	{
		bool include = in.Int() == 1;
		string expression = in.Str();
		(i < directoryRules ? directoryFilter : fileFilter).Add(include, expression);
	}

	Scanner scanner(out, directoryFilter, fileFilter, mode == 1);
	scanner.Run(root);
	if (mode == 1)
		return RunCommands(in, out, root, flags);
	SendFiles(in, out, scanner.files);
	return 0;
}
