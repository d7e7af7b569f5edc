/*
 * Dialog for editing a working copy of a console palette in a grid, with one row per color index
 * and a normal and a bright swatch in each row. Clicking a swatch opens the form's single color
 * dialog. On OK, the swatch and the working copy are both updated. The edited palette is read back
 * through Palette, and a link resets every swatch to the PuTTY palette.
 */
using System;
using System.Windows.Forms;
using VisualTTY;
using VisualTTY.DeviceTerminal;

public class PaletteEditForm : FormBaseWithStatus
{
	ColorDialog colorDialog;

	System.ComponentModel.IContainer components = null;
	TableLayoutPanel tableLayoutPanel1;
	Label label1;
	Label label2;
	Label label3;
	LinkLabel linkLabel1;

	ConsolePalette _Palette;
	public ConsolePalette Palette		
	{
		get
		{
			return _Palette;
		}
	}

	public PaletteEditForm(ConsolePalette Palette)
	{
		InitializeComponent();

		_Palette = Palette.Clone();

		// The grid has RowCount-1 = 8 color rows because row 0 holds the headers. A palette with
		// fewer than 8 normal or bright colors is replaced by the PuTTY palette so that indexes
		// 0..7 stay in range.
		if(_Palette.NormalColors.Length < tableLayoutPanel1.RowCount-1 || _Palette.BrightColors.Length < tableLayoutPanel1.RowCount-1)
			_Palette = ConsolePalette.PuTTY.Clone();

		// Grid row i shows color index i-1. Each swatch gets its own handler that captures that
		// index, the panel and whether it is the bright column.
		for(int i = 1; i < tableLayoutPanel1.RowCount; i++)
		{
			tableLayoutPanel1.Controls.Add(new Label() { Text = (i-1).ToString(), Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, i);

			Panel p = new Panel() { BorderStyle = BorderStyle.Fixed3D, BackColor = _Palette.NormalColors[i-1]};

			p.Click += new SwatchClickHandler(this, i-1, p, false).OnSwatchClicked;

			tableLayoutPanel1.Controls.Add(p, 1, i);

			p = new Panel() { BorderStyle = BorderStyle.Fixed3D, BackColor = _Palette.BrightColors[i-1]};
			tableLayoutPanel1.Controls.Add(p, 2, i);

			p.Click += new SwatchClickHandler(this, i-1, p, true).OnSwatchClicked;
		}
	}

	void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
	{
		_Palette = ConsolePalette.PuTTY.Clone();

		// Swatches are found again by grid position, with column 1 holding normal colors and
		// column 2 bright ones, and repainted from the new palette.
		for(int i = 1; i < tableLayoutPanel1.RowCount; i++)
		{
			tableLayoutPanel1.GetControlFromPosition(1, i).BackColor = _Palette.NormalColors[i-1];
			tableLayoutPanel1.GetControlFromPosition(2, i).BackColor = _Palette.BrightColors[i-1];
		}
	}

	protected override void Dispose(bool disposing)
	{
		if(disposing && components != null)
			components.Dispose();

		base.Dispose(disposing);
	}

	void InitializeComponent()
	{
		this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
		this.label1 = new System.Windows.Forms.Label();
		this.label2 = new System.Windows.Forms.Label();
		this.label3 = new System.Windows.Forms.Label();
		this.linkLabel1 = new System.Windows.Forms.LinkLabel();
		this.colorDialog = new System.Windows.Forms.ColorDialog();
		this.tableLayoutPanel1.SuspendLayout();
		this.SuspendLayout();
		// 
		// tableLayoutPanel1
		// 
		this.tableLayoutPanel1.CellBorderStyle = System.Windows.Forms.TableLayoutPanelCellBorderStyle.Inset;
		this.tableLayoutPanel1.ColumnCount = 3;
		this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33.33333F));
		this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33.33333F));
		this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33.33333F));
		this.tableLayoutPanel1.Controls.Add(this.label1, 0, 0);
		this.tableLayoutPanel1.Controls.Add(this.label2, 1, 0);
		this.tableLayoutPanel1.Controls.Add(this.label3, 2, 0);
		this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
		this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
		this.tableLayoutPanel1.Name = "tableLayoutPanel1";
		this.tableLayoutPanel1.RowCount = 9;
		this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 11.11111F));
		this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 11.11111F));
		this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 11.11111F));
		this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 11.11111F));
		this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 11.11111F));
		this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 11.11111F));
		this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 11.11111F));
		this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 11.11111F));
		this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 11.11111F));
		this.tableLayoutPanel1.Size = new System.Drawing.Size(515, 243);
		this.tableLayoutPanel1.TabIndex = 101;
		// 
		// label1
		// 
		this.label1.Dock = System.Windows.Forms.DockStyle.Fill;
		this.label1.Location = new System.Drawing.Point(5, 2);
		this.label1.Name = "label1";
		this.label1.Size = new System.Drawing.Size(162, 24);
		this.label1.TabIndex = 0;
		this.label1.Text = "Color index";
		this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
		// 
		// label2
		// 
		this.label2.Dock = System.Windows.Forms.DockStyle.Fill;
		this.label2.Location = new System.Drawing.Point(175, 2);
		this.label2.Name = "label2";
		this.label2.Size = new System.Drawing.Size(162, 24);
		this.label2.TabIndex = 0;
		this.label2.Text = "Normal color";
		this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
		// 
		// label3
		// 
		this.label3.Dock = System.Windows.Forms.DockStyle.Fill;
		this.label3.Location = new System.Drawing.Point(345, 2);
		this.label3.Name = "label3";
		this.label3.Size = new System.Drawing.Size(165, 24);
		this.label3.TabIndex = 0;
		this.label3.Text = "Bright color";
		this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
		// 
		// linkLabel1
		// 
		this.linkLabel1.AutoSize = true;
		this.linkLabel1.Dock = System.Windows.Forms.DockStyle.Bottom;
		this.linkLabel1.Location = new System.Drawing.Point(0, 243);
		this.linkLabel1.Name = "linkLabel1";
		this.linkLabel1.Size = new System.Drawing.Size(114, 13);
		this.linkLabel1.TabIndex = 102;
		this.linkLabel1.TabStop = true;
		this.linkLabel1.Text = "Restore default palette";
		this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
		// 
		// PaletteEditForm
		// 
		this.ClientSize = new System.Drawing.Size(515, 293);
		this.Controls.Add(this.tableLayoutPanel1);
		this.Controls.Add(this.linkLabel1);
		this.Name = "PaletteEditForm";
		this.Text = "Edit console palette";
		this.Controls.SetChildIndex(this.linkLabel1, 0);
		this.Controls.SetChildIndex(this.tableLayoutPanel1, 0);
		this.tableLayoutPanel1.ResumeLayout(false);
		this.ResumeLayout(false);
		this.PerformLayout();
	}

	/// <summary>
	/// Per-swatch click target holding the data a shared EventHandler signature cannot carry.
	/// </summary>
	class SwatchClickHandler
	{
		int Index;
		Panel Swatch;
		bool IsBright;
		PaletteEditForm Form;

		public SwatchClickHandler(PaletteEditForm Form, int Index, Panel Swatch, bool IsBright)
		{
			this.Index = Index;
			this.Swatch = Swatch;
			this.IsBright = IsBright;
			this.Form = Form;
		}

		internal void OnSwatchClicked(object sender, EventArgs e)
		{
			Form.colorDialog.Color = Swatch.BackColor;

			if(Form.colorDialog.ShowDialog() == DialogResult.OK)
			{
				Swatch.BackColor = Form.colorDialog.Color;

				// This writes through Form._Palette rather than a palette captured at
				// construction. Edits made after a restore-defaults therefore land in the new
				// palette.
				if(IsBright)
					Form._Palette.BrightColors[Index] = Form.colorDialog.Color;
				else
					Form._Palette.NormalColors[Index] = Form.colorDialog.Color;
			}
		}
	}
}
