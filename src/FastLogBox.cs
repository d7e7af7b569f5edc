using System;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Represents the <see cref="CodeEditor"/> that is optimized for adding lines at a high rate.
/// Actual adding of lines is performed asynchronously with a throttling.
/// </summary>
public class FastLogBox : CodeEditor
{
    /// <summary>
    /// Number of immediate flush requests allowed between timer ticks. Further requests
    /// are dropped until the timer flushes.
    /// </summary>
    private const int MaxImmediateFlushes = 10;

    /// <summary>
    /// Counts flush requests since the last timer tick. It is touched only through Interlocked,
    /// because Append can run on any thread.
    /// </summary>
    private int _flushing;
    private object _syncRoot = new object();

    /// <summary>
    /// Creates an instance of <see cref="FastLogBox"/>.
    /// </summary>
    public FastLogBox()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Clears history under the same lock Append uses for the document, then posts lines.
    /// </summary>
    private void DoFlush()
    {
        lock (_syncRoot)
        {
            ClearHistory();
        }

        PostLines(true);
    }

    /// <summary>
    /// Adds a text line to the queue to be asynchronously added in the next flush.
    /// </summary>
    /// <param name="line">The text line to be added.</param>
    public void Append(string line)
    {
        lock (_syncRoot)
        {
            Document.AppendLine(line);
        }

        // Throttle more than a certain amount of flushing requests in the given
        // amount of time.
        if (Interlocked.Increment(ref _flushing) > MaxImmediateFlushes)
            return;

        // Invoke the flushing method
        if (InvokeRequired)
        {
            // Hands the flush to the UI thread without blocking the appending thread.
            BeginInvoke(new ThreadStart(DoFlush));
        }
        else
        {
            DoFlush();
        }
    }

    // Periodically flush lines whose flush requests were throttled
    private void _timer_Tick(object sender, EventArgs e)
    {
        // Don't bother flushing if invisible
        if (!Visible)
            return;

        // Flush only if flush requests were throttled
        if (Interlocked.Exchange(ref _flushing, 0) >= MaxImmediateFlushes)
        {
            // The Exchange above already reset the counter to 0, so the next ten appends flush
            // immediately again.
            DoFlush();
        }
    }

    #region Component Designer generated code

    /// <summary> 
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// The timer ticks every 200 ms, which bounds how long throttled lines wait while the box is
    /// visible.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        this._timer = new System.Windows.Forms.Timer(this.components);
        this.SuspendLayout();
        // 
        // _timer
        // 
        this._timer.Enabled = true;
        this._timer.Interval = 200;
        this._timer.Tick += new System.EventHandler(this._timer_Tick);
        // 
        // FastLogBox
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(10F, 18F);
        this.AutoScroll = true;
        this.Name = "FastLogBox";
        this.IsReadOnly = true;
        this.ResumeLayout(false);
    }

    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.Timer _timer;

    #endregion
}
