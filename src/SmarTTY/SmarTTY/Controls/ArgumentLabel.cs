using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

public class ArgumentLabel : UserControl
{
	private System.ComponentModel.Container components = null;

	private IItemCollection _Handler;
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
        get { return _Handler; }
        set {
            _Handler = value;
            Invalidate();
        }
    }

	public override string Text
    {
		get {
			if(_Handler != null)
			{
				string result = "";
				string css = _Handler.Separator;

				for(int i=0;i<_Handler.Count;i++)
				{
					if(result != "")
						result += css;
					result += _Handler.GetItem(i).Argument;
				}

				return result;
			}
			else
				return base.Text;
		}
		set
		{
			base.Text = value;
			_Handler = null;
			Invalidate();
		}
	}

	public SizeF MeasureContent()
    {
        using (Graphics gg = Graphics.FromHwnd(Handle))
        {
            if (_Handler == null)
                return gg.MeasureString(Text, Font);

            int width = 0, height = 0;
            string css = _Handler.Separator;
            Font boldFont = new Font(Font, FontStyle.Bold);

            for (int i = 0; i < _Handler.Count; i++)
            {
                if (i == _Handler.Count - 1)
                    css = "";

                Size levelSize = Size.Ceiling(gg.MeasureString(_Handler.GetItem(i).Argument + css, boldFont));
                if (_Handler.IsVertical)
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

		if(_Handler == null)
		{
			f.Alignment = StringAlignment.Near;
			f.LineAlignment = StringAlignment.Center;
			pe.Graphics.DrawString(Text,Font,Brushes.Black,ClientRectangle,f);

			return;
		}
		int cur = 0;
		float left = Height;

		SizeF szf = MeasureContent();
		int top = (int)(left - szf.Height)/2;

		string css = _Handler.Separator;

		Font boldFont = new Font(Font,FontStyle.Bold);

		for(int i=0;i<_Handler.Count;i++)
		{
			if(i == _Handler.Count - 1)
				css = "";

			Font idx = (i == _Index) ? boldFont : Font;
			string str = _Handler.GetItem(i).Argument + css;

			Size sz = Size.Ceiling(pe.Graphics.MeasureString(str,idx));
			pe.Graphics.DrawString(str,idx,Brushes.Black,
				new Rectangle(cur,top,sz.Width,sz.Height),
				f);

			if(_Handler.IsVertical)
				top += sz.Height;
			else
				cur += sz.Width;
		}
	}
}
