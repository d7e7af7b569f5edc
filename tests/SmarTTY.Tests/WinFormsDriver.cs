/*
 * Holds the reflection and message-pump helpers the test classes import statically. Get and Call
 * reach private fields and protected handlers, and PumpUntil and Pump spin the message loop until
 * a timeout. Answerer polls the open forms from a timer that also ticks inside modal loops and
 * answers each matching form once, keeping the first failure to rethrow on Dispose. HoldModifiers
 * writes the X11 keyboard state, and Screen and Cell read back the terminal's text and cells.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

//Drives WinForms under Mono for the test classes (`using static WinFormsDriver;`): pumping, private members, dialogs, keyboard state
static class WinFormsDriver
{
	public static T Get<T>(object obj, string name)
	{
		// Walks up the base types, because GetField does not return private fields declared on a
		// base class.
		for (Type t = obj.GetType(); t != null; t = t.BaseType)
		{
			var f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
			if (f != null)
				return (T)f.GetValue(obj);
		}
		throw new MissingFieldException(obj.GetType().Name, name);
	}

	//A handler called without arguments gets (the object, EventArgs.Empty)
	public static object Call(object obj, string method, params object[] args)
	{
		var m = obj.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
		// The method is looked up on the runtime type, and an overloaded name throws. Given args
		// are passed as they are.
		return m.Invoke(obj, args.Length == 0 && m.GetParameters().Length == 2 ? new object[] { obj, EventArgs.Empty } : args);
	}

	public static void PumpUntil(Func<bool> done, string what, int timeoutMs = 120000)
	{
		var sw = Stopwatch.StartNew();
		while (!done())
		{
			// The assertion fails once timeoutMs has passed, naming what was awaited. Each round
			// pumps messages and then sleeps 10 ms.
			Assert.True(sw.ElapsedMilliseconds < timeoutMs, "Timed out: " + what);
			Application.DoEvents();
			Thread.Sleep(10);
		}
	}

	public static void Pump(Func<bool> done, int timeoutMs = 120000) => PumpUntil(done, "the condition", timeoutMs);

	//Answers each dialog that opens and passes the filter, from a WinForms timer: modal dialogs run their own message loop
	public sealed class Answerer : IDisposable
	{
		readonly System.Windows.Forms.Timer _Timer = new System.Windows.Forms.Timer { Interval = 50 };
		/// <summary>
		/// Records the forms already answered. Add returns false for these, so each form is
		/// answered only once.
		/// </summary>
		readonly HashSet<Form> _Seen = new HashSet<Form>();
		public Exception Error;

		public Answerer(Func<Form, bool> filter, Action<Form> answer)
		{
			_Timer.Tick += (s, e) =>
			{
				// ToList copies the open forms first, since answering may close a form while the
				// list is walked.
				foreach (var f in Application.OpenForms.Cast<Form>().ToList())
					if (f.Visible && filter(f) && _Seen.Add(f))
						try { answer(f); }
						catch (Exception ex) { Error = Error ?? ex; f.Close(); }
			};
			_Timer.Start();
		}

		public static Answerer For<T>(Action<T> answer) where T : Form => new Answerer(f => f is T, f => answer((T)f));

		public void Dispose()
		{
			_Timer.Dispose();
			// Disposing stops the polling, then rethrows any stored failure on the test's thread.
			if (Error != null)
				throw new Exception("The dialog answer failed", Error);
		}
	}

	//Mono's message box and file dialogs (the names are Mono's own): Yes; type the path, press Open/Save
	public static Answerer AnswerYes() => new Answerer(f => f.GetType().Name == "MessageBoxForm", f => f.DialogResult = DialogResult.Yes);
	public static Answerer AnswerFileDialog(FileDialog dialog, string path)
	{
		dialog.InitialDirectory = Path.GetDirectoryName(path);
		// The dialog's form is recognised as the one that holds the dialog's private file-name
		// combo box.
		return new Answerer(f => f == Get<ComboBox>(dialog, "fileNameComboBox").FindForm(), f =>
		{
			Get<ComboBox>(dialog, "fileNameComboBox").Text = path;
			Get<Button>(dialog, "openSaveButton").PerformClick();
		});
	}

	//Mono's X11 keyboard state is what Control.ModifierKeys reads: holds Shift, Ctrl and Alt as given (Keys.None releases them)
	public static void HoldModifiers(Keys modifiers)
	{
		const BindingFlags all = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Instance;
		object keyboard = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUIX11")?.GetField("Keyboard", all)?.GetValue(null);
		// Without the X11 backend there is no state to set, and the call does nothing.
		if (keyboard == null)
			return;
		var state = (byte[])keyboard.GetType().GetField("key_state_table", all).GetValue(keyboard);
		// Each modifier's entry is set to 0x80 when held and to 0 otherwise.
		state[(int)Keys.ShiftKey] = (byte)((modifiers & Keys.Shift) != 0 ? 0x80 : 0);
		state[(int)Keys.ControlKey] = (byte)((modifiers & Keys.Control) != 0 ? 0x80 : 0);
		state[(int)Keys.Menu] = (byte)((modifiers & Keys.Alt) != 0 ? 0x80 : 0);
	}

	public static void HoldControl(bool down) => HoldModifiers(down ? Keys.Control : Keys.None);

	/// <summary>
	/// Rows are trimmed at the end, so an empty row reads "".
	/// </summary>
	public static string[] Screen(TerminalEmulator terminal) => Enumerable.Range(0, terminal.CellGridSize.Height).Select(row => terminal.GetLineText(row).TrimEnd()).ToArray();

	public static TerminalEmulatorControl.TextCell Cell(TerminalEmulator terminal, int row, int column)
	{
		// Reads the grid through ActiveScreen, then its lines, then the row's Cells array. An
		// out-of-range column throws.
		object screen = typeof(TerminalEmulatorControl).GetProperty("ActiveScreen", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(terminal);
		object lines = screen.GetType().GetField("lines").GetValue(screen);
		object state = lines.GetType().GetMethod("GetRow").Invoke(lines, new object[] { row });
		return ((TerminalEmulatorControl.TextCell[])state.GetType().GetField("Cells").GetValue(state))[column];
	}
}
