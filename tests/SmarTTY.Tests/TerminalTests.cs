/*
 * Tests the terminal control inside a real, shown window. Escape-sequence output is written with
 * WriteText and checked through the trimmed screen text and single cells. Keystrokes are fed
 * through the protected key handlers, and the bytes they produce are captured from DataSent. Host
 * replies, resizing, logging, palettes, settings cloning and a live shell channel are covered as
 * well. Show builds the window every test starts from, and Type follows the KeyDown-then-KeyPress
 * order WinForms uses, so a handler that suppresses KeyPress keeps the character from being sent
 * twice.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ManagedLibSSH2;
using VisualTTY;
using Xunit;
using static WinFormsDriver;

public class TerminalTests
{
	//A terminal shown in a window, as a terminal tab hosts it
	static TerminalEmulator Show(out Form form)
	{
		form = new Form { ClientSize = new Size(640, 400) };
		var terminal = new TerminalEmulator { Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 10) };
		form.Controls.Add(terminal);
		form.Show();
		// Pumping once lets the show and layout messages run before the caller reads the grid.
		Application.DoEvents();
		return terminal;
	}

	//What a keystroke does: KeyDown, then KeyPress unless the key was suppressed
	static void Type(TerminalEmulator terminal, Keys key, char c = '\0')
	{
		var down = new KeyEventArgs(key);
		Call(terminal, "OnKeyDown", down);
		// Keys without a character, such as arrows and function keys, pass '\0', so only KeyDown
		// runs for them.
		if (!down.SuppressKeyPress && c != '\0')
			Call(terminal, "OnKeyPress", new KeyPressEventArgs(c));
	}

	[Fact]
	public void Output_ControlsCursorEraseScrollRegionColoursWrapAndAlternateScreen()
	{
		var terminal = Show(out var form);
		using (form)
		{
			// Row 0 gets "hello", a tab to column 8 and X. Row 1 gets "ab", then a backspace and
			// "c" over the "b". ESC[5;3H is 1-based, so "xy" lands at row index 4, column 2.
			// ESC[1;4H then ESC[K erases row 0 from column 3 on, leaving "hel".
			terminal.WriteText("hello\tX\r\nab\bc\r\n\x1b[5;3Hxy\x1b[1;4H\x1b[K");
			Assert.Equal(new[] { "hel", "ac", "", "", "  xy" }, Screen(terminal).Take(5));

			// Rows 1 to 5 are filled, the scroll region is set to rows 2 to 4, and ESC[L at row 2
			// inserts a blank there. "4" falls off the bottom of the region, while "5", outside
			// it, stays.
			terminal.WriteText("\x1b[2J\x1b[H1\r\n2\r\n3\r\n4\r\n5\x1b[2;4r\x1b[2;1H\x1b[L");
			Assert.Equal(new[] { "1", "", "2", "3", "5" }, Screen(terminal).Take(5));
			// Each delete at row 2 pulls the region up and blanks its bottom: "",2,3 becomes
			// 2,3,"" and then 3,"","".
			terminal.WriteText("\x1b[2;1H\x1b[M\x1b[M");
			Assert.Equal(new[] { "1", "3", "", "", "5" }, Screen(terminal).Take(5));

			// ESC[r drops the scroll region. ESC[7m adds inverse to red on blue, and ESC[0m
			// returns to defaults for N.
			terminal.WriteText("\x1b[r\x1b[2J\x1b[H\x1b[31;44mR\x1b[7mI\x1b[0mN");
			Assert.Equal("RIN", Screen(terminal)[0]);
			// The assertions expect SGR colour n to be stored as n+1: 31 (colour 1) gives 2, 44
			// (colour 4) gives 5, and later 32 gives 3.
			Assert.Equal(2, Cell(terminal, 0, 0).Foreground);
			Assert.Equal(5, Cell(terminal, 0, 0).Background);
			Assert.True(Cell(terminal, 0, 1).Inverse);
			Assert.True(Cell(terminal, 0, 2).IsDefault);
			//A sequence split between two chunks; an unknown control character shown as hex
			terminal.WriteText("\x1b[3");
			terminal.WriteText("2mG\x1b[0m");
			Assert.Equal(3, Cell(terminal, 0, 3).Foreground);
			terminal.ShowUnrecognizedAsHex = true;
			terminal.WriteText("\x01");
			Assert.Equal("RING<01>", Screen(terminal)[0]);

			int columns = terminal.CellGridSize.Width;
			// Writing columns+3 characters fills row 1 and wraps the last three to row 2, which
			// leaves the cursor at column 3 of row 2.
			terminal.WriteText("\r\n" + new string('w', columns + 3));
			Assert.Equal(new string('w', columns), Screen(terminal)[1]);
			Assert.Equal("www", Screen(terminal)[2]);

			// Entering the alternate screen with ?1049h shows a blank grid. Leaving it with ?1049l
			// brings back the main screen, untouched by the text written meanwhile, and the cursor
			// saved on entry. That cursor is (3, 2), column then row, after the wrap above.
			terminal.WriteText("\x1b[?1049h");
			Assert.All(Screen(terminal), l => Assert.Equal("", l));
			terminal.WriteText("\x1b[10;1Hvi screen");
			Assert.Equal("vi screen", Screen(terminal)[9]);
			terminal.WriteText("\x1b[?1049l");
			Assert.Equal("RING<01>", Screen(terminal)[0]);
			Assert.Equal("", Screen(terminal)[9]);
			Assert.Equal(new Point(3, 2), terminal.CursorPosition);
			//REP repeats the last printed character in its colour and moves past the copies
			terminal.WriteText("\x1b[2J\x1b[H\x1b[31mab\x1b[3bX\x1b[0m");
			Assert.Equal("abbbbX", Screen(terminal)[0]);
			Assert.Equal(2, Cell(terminal, 0, 4).Foreground);
		}
	}

	[Fact]
	public void Input_KeysAndPasteComeOutAsXtermBytes()
	{
		var terminal = Show(out var form);
		using (form)
		{
			var sent = new List<string>();
			var sources = new List<TerminalEmulator.SendSource>();
			// There are ten recorded sends for ten inputs, so no key may be sent by both KeyDown
			// and KeyPress.
			terminal.DataSent += (s, data, source) => { sent.Add(Encoding.UTF8.GetString(data)); sources.Add(source); };
			Type(terminal, Keys.A, 'a');
			Type(terminal, Keys.Enter, '\r');
			// Backspace is expected to reach the host as DEL (0x7f), not as the '\b' passed to
			// KeyPress.
			Type(terminal, Keys.Back, '\b');
			Type(terminal, Keys.Up);
			Type(terminal, Keys.F1);
			Type(terminal, Keys.F5);
			Type(terminal, Keys.Control | Keys.C, '\x03');
			// Ctrl+Right is expected with the modifier parameter 5, as "\x1b[1;5C".
			Type(terminal, Keys.Control | Keys.Right);
			// ?1h switches cursor keys to application mode, so the next Up is expected as "\x1bOA"
			// instead of "\x1b[A".
			terminal.WriteText("\x1b[?1h");
			Type(terminal, Keys.Up);
			// ?1000h turns on mouse button reports and ?1006h selects the SGR encoding. A left
			// press at pixel (1, 1) falls in the first cell and is expected as button 0, column 1,
			// row 1, with M marking a press.
			terminal.WriteText("\x1b[?1000h\x1b[?1006h");
			Call(terminal, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 1, 1, 0));
			Assert.Equal(new[] { "a", "\r", "\x7f", "\x1b[A", "\x1bOP", "\x1b[15~", "\x03", "\x1b[1;5C", "\x1bOA", "\x1b[<0;1;1M" }, sent);
			Assert.Equal(TerminalEmulator.SendSource.Mouse, sources.Last());

			sent.Clear();
			sources.Clear();
			// The pasted newline is expected as a carriage return, and the whole paste as one send
			// tagged Paste.
			Clipboard.SetText("line1\nline2");
			terminal.PasteFromClipboard();
			Assert.Equal("line1\rline2", Assert.Single(sent));
			Assert.Equal(TerminalEmulator.SendSource.Paste, sources[0]);
		}
	}

	[Fact]
	public void Replies_DeviceStatusAndAttributes()
	{
		var terminal = Show(out var form);
		using (form)
		{
			var sent = new List<string>();
			terminal.DataSent += (s, data, source) => sent.Add(Encoding.UTF8.GetString(data));
			// ESC[6n asks for the cursor position and is answered with the 1-based row 3, column 5
			// just set. ESC[c asks for the device attributes.
			terminal.WriteText("\x1b[3;5H\x1b[6n\x1b[c");
			Assert.Equal(new[] { "\x1b[3;5R", "\x1b[?1;2c" }, sent);
		}
	}

	[Fact]
	public void Resize_RaisesSizeChangedWithTheNewGrid()
	{
		var terminal = Show(out var form);
		using (form)
		{
			Size before = terminal.CellGridSize, reported = Size.Empty;
			terminal.SizeChanged += (s, width, height) => reported = new Size(width, height);
			// Shrinking the form resizes the docked terminal, and DoEvents delivers the layout so
			// the grid and the event's width and height can be compared.
			form.ClientSize = new Size(400, 200);
			Application.DoEvents();
			Assert.NotEqual(before, terminal.CellGridSize);
			Assert.Equal(terminal.CellGridSize, reported);
		}
	}

	[Fact]
	public void Log_WritesTheReceivedData()
	{
		var terminal = Show(out var form);
		string path = Path.Combine(Path.GetTempPath(), "smartty-log-" + Guid.NewGuid() + ".txt");
		using (var worker = new IUiDispatcher())
		using (form)
		{
			try
			{
				terminal.UiDispatcher = worker;
				terminal.SetLogFile(path);
				foreach (string chunk in new[] { "first \x1b[1mline\x1b[0m\r\n", "second" })
				{
					byte[] data = Encoding.UTF8.GetBytes(chunk);
					// Each chunk goes to the screen queue as text and to the log as raw bytes. The
					// log must keep the escape sequences, while the screen shows only their
					// effect.
					terminal.EnqueueText(chunk);
					terminal.WriteLog(data, 0, data.Length);
				}
				terminal.SetLogFile(null);
				string expected = "first \x1b[1mline\x1b[0m\r\nsecond", logged = null;
				// The file is polled up to 100 times, 50 ms apart (about 5 seconds), until it
				// holds both chunks. FileShare.ReadWrite lets the read open the file even if a
				// handle for writing is still open.
				for (int i = 0; i < 100 && logged != expected; i++, Thread.Sleep(50))
					using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
						logged = reader.ReadToEnd();
				Assert.Equal(expected, logged);
				// DoEvents lets the enqueued text be applied before the screen is read. Bold on
				// and off leave "first line" as plain text.
				Application.DoEvents();
				Assert.Equal("first line", Screen(terminal)[0]);
			}
			finally
			{
				File.Delete(path);
			}
		}
	}

	[Fact]
	public void Palette_EditedCopyIsReturnedOnOkAndDrawn()
	{
		var original = ConsolePalette.PuTTY;
		original.NormalColors[1] = Color.Orange;
		ConsolePalette edited = null;
		// The dialog runs twice on the same palette, first cancelled and then accepted. edited is
		// still null after the cancel, which the first assertion checks.
		foreach (bool ok in new[] { false, true })
			using (var dlg = new PaletteEditForm(original))
			using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
			{
				//The user restores the default palette, then presses OK or Cancel
				timer.Tick += (s, e) =>
				{
					timer.Stop();
					// The private link handler is invoked by reflection, with null sender and
					// arguments, instead of through a real click.
					typeof(PaletteEditForm).GetMethod("linkLabel1_LinkClicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(dlg, new object[] { null, null });
					((Button)(ok ? dlg.AcceptButton : dlg.CancelButton)).PerformClick();
				};
				timer.Start();
				if (dlg.ShowDialog() == DialogResult.OK)
					edited = dlg.Palette;
				Assert.Equal(ok, edited != null);
				// In both runs the palette passed in keeps Orange, so the dialog edits a copy.
				Assert.Equal(Color.Orange.ToArgb(), ((Color)original.NormalColors[1]).ToArgb());
			}
		// The accepted copy holds the restored entry instead of Orange.
		Assert.Equal(Color.FromArgb(187, 0, 0).ToArgb(), ((Color)edited.NormalColors[1]).ToArgb());

		var terminal = Show(out var form);
		using (form)
		{
			//The colour the first cell is drawn with
			Func<int> drawn = () =>
			{
				// GetLineColorRuns(0) returns the colour runs of row 0. The Foreground field of
				// the first run is a SolidBrush, and its colour is compared.
				object run = ((Array)typeof(TerminalEmulatorControl).GetMethod("GetLineColorRuns", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(terminal, new object[] { 0 })).GetValue(0);
				return ((SolidBrush)run.GetType().GetField("Foreground").GetValue(run)).Color.ToArgb();
			};
			terminal.SetPalette(original);
			terminal.WriteText("\x1b[31mR");
			Assert.Equal(Color.Orange.ToArgb(), drawn());
			// Changing only the palette changes the colour drawn for the red cell already written;
			// no text is rewritten.
			terminal.SetPalette(edited);
			Assert.Equal(Color.FromArgb(187, 0, 0).ToArgb(), drawn());
		}
	}

	[Fact]
	public void Settings_CloneIsDeepAndCopyValuesToWritesBack()
	{
		var settings = new GlobalSettings { FontName = "Mono", FontSize = 11, PaletteOverride = ConsolePalette.PuTTY, BeepMode = TerminalEmulator.BeepMode.Wave };
		// Clone must copy the palette and the VirtualTerminal settings rather than share them.
		// Edits to the copy leave bright entry 2 and DefaultMode of the original as they were,
		// while the plain BeepMode value comes across.
		var copy = settings.Clone();
		copy.PaletteOverride.BrightColors[2] = Color.Orange;
		copy.VirtualTerminal.DefaultMode = VirtualTerminalMode.Enabled;
		Assert.Equal(85, settings.PaletteOverride.BrightColors[2].Red);
		Assert.Equal(VirtualTerminalMode.NotSet, settings.VirtualTerminal.DefaultMode);
		Assert.Equal(TerminalEmulator.BeepMode.Wave, copy.BeepMode);
		// CopyValuesTo pushes the copy's edits back into the original.
		copy.CopyValuesTo(settings);
		Assert.Equal(Color.Orange.ToArgb(), ((Color)settings.PaletteOverride.BrightColors[2]).ToArgb());
		Assert.Equal(VirtualTerminalMode.Enabled, settings.VirtualTerminal.DefaultMode);
	}

	[Fact]
	public void Shell_PtyChannelDrivesTheTerminal()
	{
		var terminal = Show(out var form);
		using (form)
		using (var connection = SshTests.ConnectWithPassword())
		using (var channel = connection.OpenChannel(null, "xterm", ChannelMode.Normal))
		{
			// Keystrokes go straight to the channel. Received bytes pass through one
			// Utf8ChunkDecoder, so a character split between reads is joined before EnqueueText.
			terminal.DataSent += (s, data, source) => channel.WriteStream.Write(data, 0, data.Length);
			var decoder = new Utf8ChunkDecoder();
			channel.DataReceived += (s, d, o, l, i) => terminal.EnqueueText(decoder.Decode(d, o, l));
			channel.ReadAsyncEnabled = true;
			// The pty is given the grid's width and height, so the remote side's line width
			// matches the screen.
			channel.ResizePty(terminal.CellGridSize.Width, terminal.CellGridSize.Height, 0, 0);
			foreach (char c in "echo $((6*7))x; ls --color -d /etc\r")
				Type(terminal, c == '\r' ? Keys.Enter : Keys.None, c);
			int row = -1;
			// Polls up to 200 times, 50 ms apart (about 10 seconds), pumping messages so enqueued
			// output is applied, until a row reads exactly "/etc".
			for (int i = 0; i < 200 && row < 0; i++, Thread.Sleep(50))
			{
				Application.DoEvents();
				row = Array.IndexOf(Screen(terminal), "/etc");
			}
			// row > 0 keeps row - 1 valid, and on failure the whole screen becomes the message.
			Assert.True(row > 0, string.Join("\n", Screen(terminal)));
			// The line above "/etc" is echo's output: $((6*7)) expands to 42, and the x follows
			// it.
			Assert.Equal("42x", Screen(terminal)[row - 1]);
			// ls --color colours directories with SGR 34 by default, which the cell stores as 5
			// under the n+1 rule of the output test.
			Assert.Equal(5, Cell(terminal, row, 0).Foreground);
		}
	}
}
