/*
 * Finds path-like tokens in terminal lines for highlighting, and reports a chosen token as a
 * file-open request. TokenSplitter walks a line one character at a time. It starts a TokenScanner
 * at an allowed character that does not follow '/', then feeds it later characters until one is
 * refused. Every position maps to the scanner active there, or null. A token is accepted if it
 * began with '/' or ends in an extension the terminal auto-links. After acceptance, ':' and digits
 * are read as 1-based numbers stored 0-based. The splitter's current scanner and previous
 * character persist across Highlight calls.
 */
using System;
using System.Linq;
using System.Text;

internal class PatternTokenizer
{
    private readonly SmartTerminal _Terminal;

    public const string AllowedCharacters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789_.-/";

    public readonly string Prefix;
    public readonly string Name;
    public readonly int Position;

    int _Offset;
    public int Offset
    {
        get
        {
            return _Offset;
        }

        private set
        {
            _Offset = value;
        }
    }

    public PatternTokenizer(SmartTerminal Terminal, string Name, string Prefix, int Position)
    {
        this._Terminal = Terminal;
        this.Prefix = Prefix;
        this.Name = Name;
        this.Position = Position;
    }

    static bool IsIDChar(char C)
    {
        return AllowedCharacters.Contains(C);
    }

    internal TerminalEmulatorControl.ISpanHighlighter CreateSplitter()
    {
        return new TokenSplitter(this);
    }

    class TokenScanner : TerminalEmulatorControl.IRenderState
    {
        public ScanState state;

        SmartTerminal Terminal;
        string Prefix;

        StringBuilder ExtensionBuilder;

        int? BeginToken;
        int? EndToken;

        string NumberBuffer;

        public bool IsHighlighted
        {
            get
            {
                return state == ScanState.Accepted;
            }
        }

        StringBuilder _Builder = new StringBuilder();

        public TokenScanner(SmartTerminal Terminal, string Prefix, char FirstChar)
        {
            this.Terminal = Terminal;
            this.Prefix = Prefix;
            _Builder.Append(FirstChar);
            // A token starting with '/' is Pending, so Finish accepts it without an extension
            // check. Other tokens stay Initial and need a matching extension.
            state = (FirstChar == '/') ? ScanState.Pending : ScanState.Initial;
        }

        public void ReleaseState()
        {
            // Only the path text is passed here; any parsed numbers go separately as BeginToken
            // and EndToken.
            Terminal.RaiseFileOpenRequested(SlashPath.CombinePaths(Prefix, _Builder.ToString()), BeginToken, EndToken);
        }

        public override string ToString()
        {
            switch(state)
            {
                case ScanState.Initial:
                    return ">" + _Builder.ToString();
                case ScanState.Rejected:
                    return "-";
                default:
                    return _Builder.ToString();
            }
        }

        /// <summary>
        /// Digits accumulate in NumberBuffer. The first non-digit converts the buffer: the first
        /// number goes to BeginToken and each later one overwrites EndToken. For example,
        /// "main.c:12:5 " gives BeginToken 11 and EndToken 4. A non-digit with an empty buffer
        /// returns false and ends the scanner. A number too large for int is dropped.
        /// </summary>
        bool ParseNumber(char C)
        {
            if(C >= '0' && C <= '9')
            {
                NumberBuffer += C.ToString();
                return true;
            }

            if(string.IsNullOrEmpty(NumberBuffer))
                return false;

            int Number;

            if(int.TryParse(NumberBuffer, out Number))
            {
                if(!BeginToken.HasValue)
                    BeginToken = Number-1;
                else
                    EndToken = Number-1;
            }

            NumberBuffer = null;
            return true;
        }

        public bool Feed(char c)
        {
            if(state == ScanState.Rejected)
                return false;

            if(state == ScanState.Accepted)
                return ParseNumber(c);

            // Each '.' restarts the extension, so it holds the text from the last dot on:
            // "a.tar.gz" yields ".gz".
            if(c == '.')
                ExtensionBuilder = new StringBuilder();

            if(IsIDChar(c))
            {
                _Builder.Append(c);
                ExtensionBuilder?.Append(c);
                return true;
            }

            // The first disallowed character decides acceptance. Returning true on ':' keeps the
            // scanner alive, so an accepted token can go on to read line numbers after the colon.
            Finish();

            if(c == ':')
                return true;
            else
                return false;
        }

        public void Finish()
        {
            if(state == ScanState.Accepted && !string.IsNullOrEmpty(NumberBuffer))
            {
                // '\0' is a non-digit, so this converts a number that ends at the end of the
                // input.
                ParseNumber('\0');
                NumberBuffer = null;
            }

            if(state == ScanState.Pending || state == ScanState.Accepted)
            {
                state = ScanState.Accepted;
                return;
            }

            if(state == ScanState.Initial && ExtensionBuilder != null && Terminal.IsAutoLinkExtension(ExtensionBuilder.ToString()))
            {
                state = ScanState.Accepted;
                return;
            }

            // Anything not Pending, Accepted or Initial with a recognized extension is rejected.
            // Rejected is final, because Feed refuses every later character.
            state = ScanState.Rejected;
        }
    }

    class TokenSplitter : TerminalEmulatorControl.ISpanHighlighter
    {
        PatternTokenizer Owner;
        TokenScanner Current;
        char PrevC;

        public TokenSplitter(PatternTokenizer Owner)
        {
            this.Owner = Owner;
        }

        TokenScanner ProcessChar(char c)
        {
            char Prev = PrevC;
            PrevC = c;

            if(Current == null)
            {
                // Requiring the previous character not to be '/' stops a new token from starting
                // right after a slash that ended an earlier token.
                if(IsIDChar(c) && Prev != '/')
                    return Current = new TokenScanner(Owner._Terminal, Owner.Prefix, c);

                return null;
            }

            if(!Current.Feed(c))
                Current = null;

            return Current;
        }

        public TerminalEmulatorControl.HighlightSpan[] Highlight(string Line)
        {
            char[] a = Line.ToArray();

            TokenScanner[] Scanners = a.Select(c => ProcessChar(c)).ToArray();

            // States are checked after the whole line has been fed, so each position sees its
            // scanner's final state. Positions of rejected scanners are cleared. A ':' stays only
            // when the next position belongs to a live scanner, such as the digits after it.
            for(int i = 0; i < Scanners.Length; i++)
            {
                if(Scanners[i] != null && Scanners[i].state == ScanState.Rejected)
                    Scanners[i] = null;
                else if(a[i] == ':')
                {
                    if(i >= Scanners.Length-1 || Scanners[i+1] == null || Scanners[i+1].state == ScanState.Rejected)
                        Scanners[i] = null;
                }
            }

            return Scanners.Select
            (
                E => new TerminalEmulatorControl.HighlightSpan { Session = E }
            ).ToArray();
        }

        public void ReleaseSession()
        {
            // This completes a token still open at the end of the last line, so its final state is
            // decided.
            Current?.Finish();
        }
    }

    enum ScanState
    {
        Initial, Rejected, Pending, Accepted
    }
}
