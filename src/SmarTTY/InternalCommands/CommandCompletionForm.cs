/*
 * Runs a completion popup for one word of a shell command line. It splits the line into tokens and
 * works out which remote directory the word points into. A background thread lists that directory,
 * or the remote executables and shell builtins for a command word, and fills the popup. As the
 * user types, UpdateLine adjusts the token and starts a new listing when the directory changes.
 * Choosing an item rebuilds the line and cursor and raises LineEdited. The listing thread and the
 * UI thread share _Descriptor and _IsListing under _Changer, and results return through the
 * terminal's BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using VisualTTY;

internal class ShellCompletionPopup : IDisposable
{
    /// <summary>
    /// Span of one word inside the full command line: Start and Length index into that line, and
    /// End is exclusive.
    /// </summary>
    public struct CommandToken {
        public int Start;
        public int Length;
        public bool IsQuoted;
        public string Text;
        public int End { get { return Start + Length; } }

        public CommandToken(string line, int start, int end) {
            Start = start;
            Length = end - start;
            // Only a double quote at the token's first character, past the start of the line,
            // marks the token as quoted.
            IsQuoted = start > 0 && start < line.Length && line[start] == '"';
            Text = line.Substring(Start, Length);
        }

        public override string ToString() {
            return Text;
        }

        /// <summary>
        /// The test includes End, so a cursor just after the last character still counts as inside
        /// the token.
        /// </summary>
        public bool Contains(int position) {
            return position >= Start && position <= Start + Length;
        }

        /// <summary>
        /// Returns an empty string instead of throwing when the token no longer fits the given
        /// line, for example after the line was shortened past End.
        /// </summary>
        public string Extract(string line) {
            if (line == null || Length < 0 || End > line.Length)
                return "";
            return line.Substring(Start, Length);
        }
    }

    /// <summary>
    /// Payload of LineEdited: the rewritten line, the new cursor, whether Enter committed it, the
    /// chosen item, and whether the inserted value ended in a slash.
    /// </summary>
    public class CompletionAppliedEventArgs : EventArgs {
        public string Text;
        public int Cursor;
        public bool IsCommitted;
        public CompletionItem Item;
        public bool IsDirectory;
    }

    public event EventHandler<CompletionAppliedEventArgs> LineEdited;

    public bool IsPopupOpen {
        get {
            return _Popup.IsOpen;
        }
    }

    public CompletionAppliedEventArgs LastEdit { get; private set; }

    /// <summary>
    /// _IsListing is set before the first thread starts, so an UpdateLine call made while that
    /// thread runs will not start a second one.
    /// </summary>
    public ShellCompletionPopup(SmartTerminal terminal, string line, CompletionKind kind, CommandToken token, CompletionPopup popup, bool doAutoInsert, CommandCompletion completion) {
        _Terminal = terminal;
        _Kind = kind;
        _Token = token;
        _FullLine = line;
        _Popup = popup;
        _Popup.ItemSelected += OnItemSelected;
        _DoAutoInsert = doAutoInsert;
        _Completion = completion;
        _Descriptor = GetDescriptor(_Token.Text);
        SetPopupList(_Token.Text);
        _IsListing = true;
        new Thread(PopulateList).Start();
    }

    /// <summary>
    /// Splits on spaces that are neither inside double quotes nor escaped, and keeps quotes and
    /// backslashes in the token text. For cd "my dir" a\ b, the tokens are cd (0..2), "my dir"
    /// (3..11) and a\ b (12..16).
    /// </summary>
    public static CommandToken[] SplitWords(string cmdLine) {
        var result = new List<CommandToken>();
        var start = 0;
        var inQuotes = false;

        if (string.IsNullOrEmpty(cmdLine)) {
            return result.ToArray();
        }

        var lastCharWasEscape = false;
        for (var i = 0; i < cmdLine.Length; ++i) {
            if (cmdLine[i] == '\"' && !lastCharWasEscape) {
                inQuotes = !inQuotes;
            } else if (cmdLine[i] == ' ' && !inQuotes && !lastCharWasEscape) {
                // Consecutive spaces produce no empty tokens.
                if (i != start) {
                    result.Add(new CommandToken(cmdLine, start, i));
                }
                start = i + 1;
            }

            // The flag toggles, so a double backslash cancels itself and the character after it is
            // not escaped.
            if (cmdLine[i] == '\\') {
                lastCharWasEscape = !lastCharWasEscape;
            } else {
                lastCharWasEscape = false;
            }
        }

        if (start != cmdLine.Length)
            result.Add(new CommandToken(cmdLine, start, cmdLine.Length));

        return result.ToArray();
    }

    /// <summary>
    /// True when the word holds a space that is not escaped by a backslash: "a b" gives true, "a\
    /// b" gives false.
    /// </summary>
    private static bool NeedsQuotes(string arg) {
        var lastCharWasEscape = false;
        for (var i = 0; i < arg.Length; ++i) {
            if (!lastCharWasEscape && arg[i] == ' ')
                return true;

            if (arg[i] == '\\') {
                lastCharWasEscape = !lastCharWasEscape;
            } else {
                lastCharWasEscape = false;
            }
        }

        return false;
    }

    private static string GetFilterText(string arg) {
        arg = arg ?? "";
        return SlashPath.GetFileName(arg.Trim(new[] { '"', '\'' })) ?? "";
    }

    /// <summary>
    /// A null argument means fresh results arrived and the list for the current mode is rebuilt. A
    /// non-null argument updates the filter, and the list is swapped only when the word's leading
    /// "-" state changes.
    /// </summary>
    private void SetPopupList(string arg) {
        bool showOptions;
        if (arg == null) {
            showOptions = _ShowingOptions;
        } else {
            showOptions = arg.StartsWith("-");
            _Popup.SetFilter(GetFilterText(arg));
        }

        if (showOptions != _ShowingOptions || arg == null) {
            // Each option is expanded into one entry per name and sorted ordinally.
            if (showOptions && _Completion?.Options != null) {
                var options = _Completion.Options.SelectMany(ExpandOption).ToList();
                options.Sort((x, y) => StringComparer.Ordinal.Compare(x.DisplayText, y.DisplayText));
                _Popup.SetItemList(options.ToArray());
            } else {
                // _OriginalList stays null until the first listing finishes.
                _Popup.SetItemList(_OriginalList?.ToArray());
            }
            _ShowingOptions = showOptions;
        }
    }

    /// <summary>
    /// Yields one item for Value and one per '|'-separated alias; Value "-l" with Aliases "--long"
    /// gives "-l" and "--long", both with the option's descriptions.
    /// </summary>
    private static IEnumerable<CompletionItem> ExpandOption(CommandCompletion.Option option) {
        return new[] { option.Value }
            .Concat((option.Aliases ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            .Select(name => new CompletionItem {
                Icon = VirtualTerminalPopupItemIcon.Flag,
                DisplayText = name,
                Value = name,
                Description = option.ShortDescription,
                QuickInfo = new VirtualTerminalPopupSummary.OptionInfo {
                    Option = name,
                    Description = option.LongDescription,
                },
            });
    }

    /// <summary>
    /// Returns true when the popup should be dismissed and false when it stays open. It is
    /// dismissed when the edit falls outside the token, the word holds a shell metacharacter, would
    /// need quotes inserted mid-word, or starts with "-".
    /// </summary>
    public bool UpdateLine(string line, int selectionStart, int selectionLength, int lengthChange) {
        var selectionEnd = selectionStart + selectionLength;
        // The bounds tested here are the token's bounds from before this edit.
        if (selectionStart < _Token.Start || selectionStart > _Token.End || selectionEnd > _Token.End) {
            return true;
        }

        // Length grows by lengthChange and shrinks by the length of the replaced selection.
        _Token.Length += lengthChange - selectionLength;
        _FullLine = line;

        var arg = _Token.Extract(line) ?? "";
        if (arg.IndexOfAny(new[] { '`', '$', '<', '>', '|', '&', ';' }) != -1) {
            return true;
        }

        // IndexOfAny returning something other than 0 means the word does not begin with a quote,
        // so only words that open with a quote may contain plain spaces.
        if (NeedsQuotes(arg) && arg.IndexOfAny(new[] { '`', '\'', '"' }) != 0) {
            // We do not support quoting where we insert the quote in the middle.
            return true;
        }
        
        if (arg.StartsWith("-")) {
            return true;
        }

        // Only a change of directory context starts a new listing; typing within the same
        // directory just refilters. If a listing is already running, it sees the new _Descriptor
        // when it finishes and lists again.
        var key = GetDescriptor(arg);
        if (!key.Equals(_Descriptor)) {
            _Descriptor = key;
            lock (_Changer) {
                if (!_IsListing) {
                    _IsListing = true;
                    new Thread(PopulateList).Start();
                }
            }
        }

        SetPopupList(arg);
        return false;
    }

    public void Dispose() {
        _Popup.Close();
    }

    public bool HandleKeyEvent(KeyEventArgs e) {
        return _Popup.TryHandleKeyEvent(e);
    }

    /// <summary>
    /// Space outside quotes, or a slash, commits the selected item with that character appended and
    /// closes the popup; the return value tells whether the key was consumed.
    /// </summary>
    public bool HandleKeyPress(char charPressed) {
        switch (charPressed) {
            case ' ':
                if (IsInQuote)
                    return false;
                break;
            case '/':
                break;
            default:
                return false;
        }

        var item = _Popup.GetSelectedItem(true);
        if (item.Value == null)
            return false;

        Commit(item, false, new string(charPressed, 1));
        _Popup.Close();
        return true;
    }

    /// <summary>
    /// Trims quotes and expands a leading "~" with the home directory. A word with no slash gives
    /// the current directory and a null Prefix. "/us" gives Directory and Prefix "/". "src/ma"
    /// gives Prefix "src" and Directory CurrentDirectory combined with "src". After "~" expansion,
    /// Prefix holds the expanded path.
    /// </summary>
    private PathContext GetDescriptor(string arg) {
        var unquotedArg = (arg ?? "").Trim(new[] { '\'', '"' });
        if (unquotedArg.StartsWith("~")) {
            unquotedArg = _Terminal.HomeDirectory + unquotedArg.Substring(1);
        }
        var idxLastSlash = unquotedArg.LastIndexOf('/');
        if (idxLastSlash == -1) {
            return new PathContext {
                Directory = _Terminal.CurrentDirectory,
            };
        }
        // The extra conditions always hold once idxLastSlash is 0, so this is the leading-slash
        // case.
        if (idxLastSlash == 0 && idxLastSlash < unquotedArg.Length && unquotedArg[idxLastSlash] == '/') {
            return new PathContext {
                Directory = "/",
                Prefix = "/",
            };
        }
        var prefix = unquotedArg.Substring(0, idxLastSlash);
        return new PathContext {
            Directory = SlashPath.CombinePaths(_Terminal.CurrentDirectory, prefix),
            Prefix = prefix,
        };
    }

    private static CompletionItem MakeExecutablePopupItem(string execPath) {
        return new CompletionItem {
            Icon = VirtualTerminalPopupItemIcon.Command,
            DisplayText = SlashPath.GetFileName(execPath),
            Value = SlashPath.GetFileName(execPath),
            QuickInfo = new VirtualTerminalPopupSummary.PathInfo {
                FullPath = execPath,
            },
        };
    }

    private readonly SmartTerminal _Terminal;
    private readonly CompletionKind _Kind;
    private CommandToken _Token;
    private readonly CompletionPopup _Popup;
    private PathContext _Descriptor;
    private string _FullLine;
    private readonly bool _DoAutoInsert;
    private bool _ShowingOptions;
    private bool _IsListing;
    private List<CompletionItem> _OriginalList;
    private readonly CommandCompletion _Completion;
    private object _Changer = new object();

    /// <summary>
    /// Each pass snapshots _Descriptor and lists it. Under _Changer it checks whether UpdateLine
    /// changed the descriptor meanwhile: if so it lists again, otherwise it clears _IsListing and
    /// posts the items to the UI thread.
    /// </summary>
    private void PopulateList() {
        try {
            PathContext context;
            List<CompletionItem> items;
            while (true) {
                context = _Descriptor;

                // A command word without a slash lists remote executables plus builtins instead of
                // a directory.
                if (_Kind == CompletionKind.Command && !context.IsDirectory) {
                    var execs = _Terminal.analyzer.GetRemoteExecutables(_Terminal);
                    var builtins = SuggestedBuiltinCommands.Split(',');
                    items = execs.Select(MakeExecutablePopupItem)
                        .Concat(builtins.Select(MakeBuiltinPopupItem))
                        .OrderBy(i => i.DisplayText)
                        .ToList();
                } else {
                    // Runs an ls-style listing on the remote session and parses each line,
                    // dropping "." and unparsed entries.
                    var commandText = RemoteListing.LsParser.BuildCommand(context.Directory, false, false, false);
                    var result = _Terminal.Session.RunCommandLines(
                        _Terminal.BuildCommand(commandText, false), 
                        true, 
                        "xterm")
                        ?.Select(RemoteListing.LsParser.ParseLine)
                        ?.Where(f => f.Name != null && f.Name != ".");
                    if (result == null)
                        throw new Exception("Failed to list " + context.Directory);
                    if (_Kind == CompletionKind.Command) {
                        result = result.Where(f => f.IsExecutable || f.IsDirectory);
                    } else if (_Kind == CompletionKind.Directory) {
                        result = result.Where(f => f.IsDirectory);
                    }
                    // ".." is removed when a prefix was typed, unless the typed directory ends in
                    // "/.." and is not the root.
                    if (context.IsDirectory && (
                        SlashPath.NormalizePath(context.Directory) == "/"
                          || !context.Directory.EndsWith("/.."))) {
                        result = result.Where(i => i.Name != "..");
                    }
                    // The lambda captures this per-pass copy rather than the outer context
                    // variable.
                    var listedContext = context;
                    items = result.Select(
                        f => new CompletionItem {
                            Icon = f.IsDirectory ? VirtualTerminalPopupItemIcon.Directory : VirtualTerminalPopupItemIcon.File,
                            QuickInfo = new VirtualTerminalPopupSummary.FileOrDirectoryInfo {
                                FullPath = SlashPath.NormalizePath(listedContext.Directory.TrimEnd('/') + "/" + f.Name),
                                IsDirectory = f.IsDirectory,
                            },
                            DisplayText = f.Name,
                            Value = GetInsertedValue(listedContext, f),
                        })
                        .ToList();
                    items.Sort(SortByIcon);
                }
                lock (_Changer) {
                    if (!(context.Equals(_Descriptor))) {
                        continue;
                    }
                    _IsListing = false;
                    break;
                }
            }
            // GotResultsHandler runs on the terminal's UI thread.
            _Terminal.BeginInvoke(new Action(
                () => GotResultsHandler(items)
            ));
        } catch (Exception ex) {
            // On failure the popup shows the error, and _IsListing is cleared so a later directory
            // change can start a new thread.
            _Popup.DisplayException(ex);
            _IsListing = false;
        }
    }

    /// <summary>
    /// With auto-insert, a single item whose DisplayText starts with the typed file name is
    /// committed outright. Several matches commit their longest common prefix when it goes past the
    /// typed text: typing "d" with "docs" and "download" inserts "do". The common Value prefix is
    /// computed separately because Value may carry the path prefix and a trailing slash.
    /// </summary>
    private void GotResultsHandler(List<CompletionItem> results) {
        _OriginalList = results;
        SetPopupList(null);

        if (_DoAutoInsert) {
            var currentArg = GetFilterText(_Token.Text);
            var candidates = results.Where(r => r.DisplayText.StartsWith(currentArg)).ToArray();
            if (candidates.Length == 1) {
                Commit(candidates[0], false, "");
            } else if (candidates.Length > 1) {
                string commonDenominator = candidates[0].DisplayText;
                foreach(var candidate in candidates) {
                    commonDenominator = CommonPrefix(commonDenominator, candidate.DisplayText);
                }
                if (commonDenominator.Length > 0 && commonDenominator != currentArg) {
                    var commonValue = candidates.Select(c => c.Value ?? "").Aggregate(CommonPrefix);
                    Commit(new CompletionItem { Value = commonValue, DisplayText = commonDenominator }, false, "");
                }
            }
        }
    }

    /// <summary>
    /// Longest shared leading text: "download" and "docs" give "do".
    /// </summary>
    private static string CommonPrefix(string ceiling, string s2) {
        var len = Math.Min(ceiling.Length, s2.Length);
        for (var i = 0; i < len; ++i) {
            if (ceiling[i] != s2[i])
                return ceiling.Substring(0, i);
        }

        return ceiling.Substring(0, len);
    }

    /// <summary>
    /// Builds the text that replaces the word: Prefix "src" with directory "main" gives
    /// "src/main/"; with no prefix, file "a.txt" gives "a.txt".
    /// </summary>
    private string GetInsertedValue(PathContext desc, RemoteListing.FileEntry file) {
        var insert = "";
        if (desc.IsDirectory) {
            insert = desc.Prefix;
            if (!insert.EndsWith("/"))
                insert += "/";
        }
        insert += file.Name;
        if (file.IsDirectory && !insert.EndsWith("/")) {
            insert += "/";
        }
        return insert;
    }

    /// <summary>
    /// When icons differ, a directory comes first; then ".." first, hidden names after visible
    /// ones, and invariant-culture order.
    /// </summary>
    private static int SortByIcon(CompletionItem a, CompletionItem b) {
        if (a.Icon != b.Icon) {
            if (a.Icon == VirtualTerminalPopupItemIcon.Directory)
                return -1;
            return 1;
        }

        if (a.DisplayText == ".." || b.DisplayText == "..") {
            if (a.DisplayText != b.DisplayText) {
                return a.DisplayText == ".." ? -1 : 1;
            }
        }

        var aIsHidden = a.DisplayText.StartsWith(".");
        var bIsHidden = b.DisplayText.StartsWith(".");
        if (aIsHidden != bIsHidden) {
            return aIsHidden ? 1 : -1;
        }

        return StringComparer.InvariantCulture.Compare(a.DisplayText, b.DisplayText);
    }

    private void OnItemSelected(CompletionItem item, Keys key) {
        // Only Enter marks the edit as committed.
        Commit(item, key == Keys.Return, "");
    }
    
    /// <summary>
    /// True when the word opens with a single quote, double quote or backtick.
    /// </summary>
    bool IsInQuote {
        get {
            switch (_Token.Text?.FirstOrDefault()) {
                case '\'':
                case '"':
                case '`':
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Escapes spaces unless the word is quoted, wraps the value in the word's opening quote,
    /// replaces the token span in _FullLine, and raises LineEdited; any exception inside is
    /// swallowed.
    /// </summary>
    private void Commit(CompletionItem item, bool enterIsDown, string append = "") {
        if (item.Value != null) {
            try {
                var isQuoteCompleted = IsInQuote;

                string insertValue = item.Value;
                if (!isQuoteCompleted) {
                    insertValue = insertValue.Replace(" ", "\\ ");
                }

                var isDir = insertValue.EndsWith("/");

                if (isDir) {
                    // A typed slash after a directory value that already ends in "/" is dropped so
                    // the slash is not doubled.
                    if (append == "/") {
                        append = "";
                    } else if (enterIsDown) {
                        // Enter on a directory inserts it without the trailing slash.
                        insertValue = insertValue.TrimEnd('/');
                    }
                }

                var quoteReplaceCorrection = 0;
                if (isQuoteCompleted) {
                    insertValue = _Token.Text[0] + insertValue + _Token.Text[0];
                    // The correction places the cursor before the closing quote.
                    quoteReplaceCorrection = -1;
                }

                // For line "cd sr x" with the token at 3..5 and value "src/", the text becomes "cd
                // src/ x" and the cursor lands at 7.
                var fullLine = _FullLine.Substring(0, _Token.Start) + insertValue + _FullLine.Substring(_Token.End) + append;
                var args = new CompletionAppliedEventArgs {
                    Text = fullLine,
                    Cursor = _Token.Start + insertValue.Length + (append ?? "").Length + quoteReplaceCorrection,
                    IsCommitted = enterIsDown,
                    Item = item,
                    IsDirectory = isDir,
                };

                LineEdited?.Invoke(this, args);
                LastEdit = args;
            } catch {
            }
        }
    }

    private static CompletionItem MakeBuiltinPopupItem(string builtinCommand) => new CompletionItem {
        Icon = VirtualTerminalPopupItemIcon.Command,
        DisplayText = builtinCommand,
        Value = builtinCommand,
    };

    /// <summary>
    /// Directory is what gets listed and Prefix is the path part as typed; a null Prefix means a
    /// bare word resolved in the current directory. PopulateList compares these structs by value to
    /// detect a change.
    /// </summary>
    private struct PathContext {
        public string Directory;
        public string Prefix;
        public bool IsDirectory { get { return Prefix != null; } }
    }

    /// <summary>
    /// Comma-separated builtin names offered alongside the remote executables for a command word.
    /// </summary>
    private const string SuggestedBuiltinCommands =
        "alias,bg,bind,break,builtin,case,cd,command,compgen,complete,continue,declare,dirs,disown,echo,enable,eval,exec,exit,export,fc,fg,getopts,hash,help,history,if,jobs,kill,let,local,logout,popd,printf,pushd,pwd,read,readonly,return,set,shift,shopt,source,suspend,test,times,trap,type,typeset,ulimit,umask,unalias,unset,until,wait,while";
}
