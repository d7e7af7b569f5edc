/*
 * Draws a list of arguments as one row or one column, joined by the collection's separator, with
 * the item at HighlightIndex in bold. Setting Arguments or HighlightIndex repaints the control,
 * and assigning Text drops the arguments so plain text is shown instead. OnPaint calls
 * MeasureContent to center the block vertically, then places the items one after another.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

public class ArgumentLabel : UserControl
{
	private System.ComponentModel.Container components = null;

	private IItemCollection _Arguments;
	/// <summary>
	/// Starts at 0, so the first argument is bold until this is changed; an index outside the list
	/// makes no item bold.
	/// </summary>
	private int _Index;

	public ArgumentLabel()
	{
		InitializeComponent();
	}

	protected override void Dispose( bool disposing )
	{
		if( disposing ) {
			if (components != null) {
				components.Dispose();
			}
		}
		base.Dispose( disposing );
	}

	#region "Designer definitions"
	private void InitializeComponent()
	{
		SuspendLayout();
		//
		// ArgumentLabel
		//
		AutoScaleDimensions = new SizeF(6F, 13F);
		AutoScaleMode = AutoScaleMode.Font;
		Name = "ArgumentLabel";
		Size = new Size(136, 31);
		ResumeLayout(false);

	}
	#endregion

    public int HighlightIndex
    {
        get { return _Index; }
        set {
            _Index = value;
            Invalidate();
        }
    }

    public IItemCollection Arguments
    {
        get { return _Arguments; }
        set {
            _Arguments = value;
            Invalidate();
        }
    }

	public override string Text
    {
		get {
			if(_Arguments != null)
			{
				string result = "";
				string separator = _Arguments.Separator;

				for(int i=0;i<_Arguments.Count;i++)
				{
					// The separator is added only once result is non-empty, so arguments "a","b"
					// with separator ", " give "a, b", and leading empty arguments add no
					// separator.
					if(result != "")
						result += separator;
					result += _Arguments.GetItem(i).Argument;
				}

				return result;
			}
			else
				return base.Text;
		}
		set
		{
			base.Text = value;
			_Arguments = null;
			Invalidate();
		}
	}

	/// <summary>
	/// Measures every item in bold so the size fits whichever item is highlighted; in a row the
	/// widths add up and the height is the tallest item, in a column it is the reverse.
	/// </summary>
	public SizeF MeasureContent()
    {
        using (Graphics gg = Graphics.FromHwnd(Handle))
        {
            if (_Arguments == null)
                return gg.MeasureString(Text, Font);

            int width = 0, height = 0;
            string separator = _Arguments.Separator;
            Font boldFont = new Font(Font, FontStyle.Bold);

            for (int i = 0; i < _Arguments.Count; i++)
            {
                if (i == _Arguments.Count - 1)
                    separator = "";

                Size levelSize = Size.Ceiling(gg.MeasureString(_Arguments.GetItem(i).Argument + separator, boldFont));
                if (_Arguments.IsVertical)
                {
                    width = Math.Max(width, levelSize.Width);
                    height += levelSize.Height;
                }
                else
                {
                    width += levelSize.Width;
                    height = Math.Max(height, levelSize.Height);
                }
            }

            return new SizeF(width, height);
        }
    }

	protected override void OnPaint(PaintEventArgs pe)
	{
		StringFormat f = new StringFormat(StringFormat.GenericDefault);

		base.OnPaint (pe);

		if(_Arguments == null)
		{
			f.Alignment = StringAlignment.Near;
			f.LineAlignment = StringAlignment.Center;
			pe.Graphics.DrawString(Text,Font,Brushes.Black,ClientRectangle,f);

			return;
		}
		int cur = 0;

		SizeF szf = MeasureContent();
		// The difference is cast to int before halving, so a 31-pixel control with 13-pixel
		// content starts drawing at 9.
		int top = (int)(Height - szf.Height)/2;

		string separator = _Arguments.Separator;

		Font boldFont = new Font(Font,FontStyle.Bold);

		for(int i=0;i<_Arguments.Count;i++)
		{
			if(i == _Arguments.Count - 1)
				separator = "";

			Font font = (i == _Index) ? boldFont : Font;
			string str = _Arguments.GetItem(i).Argument + separator;

			Size sz = Size.Ceiling(pe.Graphics.MeasureString(str,font));
			pe.Graphics.DrawString(str,font,Brushes.Black,
				new Rectangle(cur,top,sz.Width,sz.Height),
				f);

			// Only one coordinate advances: top in a column and cur in a row, so all items in a
			// row share one top.
			if(_Arguments.IsVertical)
				top += sz.Height;
			else
				cur += sz.Width;
		}
	}
}
