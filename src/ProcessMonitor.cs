using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// A modal window with the terminal output of a running remote command (the sudo fallback of a save, which asks for a
/// password): a line the user enters goes to the command's input. It closes when the command ends.
/// </summary>
public class ProcessMonitor : Form
{
    private readonly Libssh2Channel channel;
    private readonly TextBox output = new TextBox();
    private readonly TextBox input = new TextBox();
    private readonly Timer poll = new Timer();
    private readonly StringBuilder received = new StringBuilder();
    private readonly Utf8ChunkDecoder decoder = new Utf8ChunkDecoder();
    /// <summary>
    /// Volatile because the channel's Closed handler sets it while the UI timer reads it.
    /// </summary>
    private volatile bool closed;

    public ProcessMonitor(Libssh2Channel channel, string command)
    {
        this.channel = channel;
        Text = command;
        Size = new Size(600, 300);
        StartPosition = FormStartPosition.CenterScreen;
        output.Multiline = output.ReadOnly = true;
        output.ScrollBars = ScrollBars.Vertical;
        output.Dock = DockStyle.Fill;
        output.Font = new Font(FontFamily.GenericMonospace, 9f);
        input.Dock = DockStyle.Bottom;
        // Masked because this line is used to type the password.
        input.UseSystemPasswordChar = true;
        input.KeyDown += OnInputKeyDown;
        Controls.Add(output);
        Controls.Add(input);
        ActiveControl = input;
        channel.DataReceived += OnDataReceived;
        channel.Closed += delegate { closed = true; };
        poll.Interval = 100;
        poll.Tick += OnPoll;
    }

    /// <summary>Shows the window until the command ends or the user closes it.</summary>
    public void WaitForExit()
    {
        poll.Start();
        // Polling and reading start before ShowDialog, because ShowDialog blocks until the window
        // closes.
        channel.ReadAsyncEnabled = true;
        ShowDialog();
        poll.Stop();
    }

    private void OnDataReceived(object sender, byte[] data, int offset, int count, int stream)
    {
        // DataReceived runs apart from the UI thread. The lock keeps decoding and appending serial
        // with the drain in OnPoll.
        lock (received)
            received.Append(decoder.Decode(data, offset, count));
    }

    /// <summary>
    /// Runs every 100 ms on the UI thread, the only place the text box receives channel output.
    /// </summary>
    private void OnPoll(object sender, EventArgs e)
    {
        lock (received)
        {
            if (received.Length > 0)
                output.AppendText(received.ToString());
            received.Length = 0;
        }
        // Checked after draining, so output received before Closed is shown before the window
        // goes.
        if (closed)
            Close();
    }

    private void OnInputKeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter)
            return;
        byte[] line = Encoding.UTF8.GetBytes(input.Text + "\n");
        // Cleared before the write, so the typed password does not stay in the box even if the
        // write fails.
        input.Clear();
        // Keeps the Enter key from also reaching the TextBox.
        e.Handled = e.SuppressKeyPress = true;
        try
        {
            channel.Input.Write(line, 0, line.Length);
        }
        catch (Exception ex)
        {
            // Write failures are shown in the output instead of escaping the key handler.
            output.AppendText(Environment.NewLine + ex.Message);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unsubscribes so the channel no longer calls into a disposed form.
            channel.DataReceived -= OnDataReceived;
            poll.Dispose();
        }
        base.Dispose(disposing);
    }
}
