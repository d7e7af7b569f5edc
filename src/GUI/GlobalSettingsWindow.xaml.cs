/*
 * Modal dialog that edits global terminal settings on a clone. The caller's object is overwritten
 * only when OK is pressed, and Cancel leaves it untouched. The large-block cutoff is shown as a
 * number plus a unit, derived from the stored byte count, and is recomputed from those controls on
 * every change. The font, folder, colour and palette pickers all write into the clone.
 * EnumValueFetcher supplies per-type cached lists of enum members for bindings.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using VisualTTY;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorDialog = System.Windows.Forms.ColorDialog;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using FontDialog = System.Windows.Forms.FontDialog;

namespace SmarTTY.GUI
{
	public partial class GlobalSettingsWindow : Window, INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		private VisualTTY.GlobalSettings _OriginalSettings;
		private VisualTTY.GlobalSettings _ClonedSettings;
		private bool _Initialized = false;

		public GlobalSettingsWindow(VisualTTY.GlobalSettings settings)
		{
			InitializeComponent();

			_OriginalSettings = settings;
			// The clone is the binding source, so every bound control edits it rather than the
			// original.
			DataContext = _ClonedSettings = settings.Clone();

			// Zero means the cutoff is off. Otherwise the largest unit that divides the byte count
			// evenly is shown: 3145728 becomes 3 with unit index 2, 3072 becomes 3 with index 1,
			// and 3000 stays 3000 with index 0.
			if (settings.LargeBlockCutoffPoint == 0)
			{
				cbCutoff.IsChecked = false;
			}
			else
			{
				cbCutoff.IsChecked = true;
				if (settings.LargeBlockCutoffPoint % (1024 * 1024) == 0)
				{
					txtCutoffValue.Text = (settings.LargeBlockCutoffPoint / (1024 * 1024)).ToString();
					lbCutoffUnit.SelectedIndex = 2;
				}
				else if (settings.LargeBlockCutoffPoint % 1024 == 0)
				{
					txtCutoffValue.Text = (settings.LargeBlockCutoffPoint / 1024).ToString();
					lbCutoffUnit.SelectedIndex = 1;
				}
				else
				{
					txtCutoffValue.Text = settings.LargeBlockCutoffPoint.ToString();
					lbCutoffUnit.SelectedIndex = 0;
				}
			}
			// Set last, so control events fired while the constructor fills in the fields can't
			// make ApplyCutoffSetting overwrite the clone with half-set values.
			_Initialized = true;
		}

		private void OK_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			// Only here do the edits reach the caller's settings object.
			_ClonedSettings.CopyValuesTo(_OriginalSettings);
		}

		private void BrowseDir_Click(object sender, RoutedEventArgs e)
		{
			var fb = new FolderBrowserDialog();
			if (fb.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				_ClonedSettings.DefaultDownloadDirectory = fb.SelectedPath;
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}

		private void EditFont_Click(object sender, RoutedEventArgs e)
		{
			var frm = new FontDialog();
			var settings = _ClonedSettings;
			frm.Font = settings.EffectiveFont;
			if (frm.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				try
				{
					using (var g = System.Drawing.Graphics.FromHwnd(new WindowInteropHelper(this).Handle))
					{
						// Measures narrow and wide glyphs in the chosen font; a width spread above
						// 1 counts as non-monospace, and the font is left unchanged.
						string[] testStr = new string[] { "M", "|", ".", "l", "L" };
						var sz = g.MeasureString(testStr[0], frm.Font);
						float minWidth = sz.Width, maxWidth = minWidth;
						foreach (var t in testStr)
						{
							var szt = g.MeasureString(t, frm.Font, 32767, System.Drawing.StringFormat.GenericTypographic);
							minWidth = Math.Min(minWidth, szt.Width);
							maxWidth = Math.Max(minWidth, szt.Width);
						}
						if (Math.Abs(minWidth - maxWidth) > 1.0f)
						{
							MessageBoxes.Error("The font you have selected is not a monospace font. The console window requires a monospace font, e.g. Courier New.");
							return;
						}
					}
					var font = frm.Font;
					_ClonedSettings.FontSize = font.Size;
					_ClonedSettings.FontName = font.Name;
					// Notifies bindings so the displayed font description refreshes.
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedFont)));
				}
				catch { }
		}

		public string SelectedFont
		{
			get
			{
				var font = _ClonedSettings.EffectiveFont;
				return String.Format("{0}, Size = {1}", font.Name, font.Size);
			}
		}

		private void Border_MouseDown(object sender, MouseButtonEventArgs e)
		{
			var b = sender as Border;
			if (b != null)
				EditColor(b);
		}

		/// <summary>
		/// Walks the Border's Background binding path by reflection. Each segment but the last is
		/// resolved from the DataContext as a property, then as a field. The last segment must be a
		/// ColorWrapper property, which is replaced with the colour picked in the dialog. Any
		/// missing step returns silently.
		/// </summary>
		public void EditColor(Border b)
		{
			var be = b.GetBindingExpression(Border.BackgroundProperty);
			var bindingPath = be?.ParentBinding?.Path?.Path;
			var cur = b.DataContext;
			if (bindingPath == null || cur == null)
				return;

			var parts = bindingPath.Split('.');

			for (int i = 0; i < parts.Length - 1; i++)
			{
				var obj = (cur.GetType().GetProperty(parts[i])?.GetValue(cur) ?? cur.GetType().GetField(parts[i])?.GetValue(cur));
				if (obj == null)
					return;
				cur = obj;
			}

			var pinfo = cur.GetType().GetProperty(parts.Last());
			if (pinfo == null)
				return;
			var curVal = pinfo.GetValue(cur);
			if (curVal is VisualTTY.DeviceTerminal.DeviceTerminalSettings.ColorWrapper colorWrapper)
			{
				var dlg = new ColorDialog();
				dlg.Color = (System.Drawing.Color)colorWrapper;
				if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
					return;

				var color = (VisualTTY.DeviceTerminal.DeviceTerminalSettings.ColorWrapper)dlg.Color;
				pinfo.SetValue(cur, color);

				// The value was set by reflection, so the Border is refreshed explicitly from its
				// binding.
				be.UpdateTarget();
			}
		}

		private void ApplyCutoffSetting(object sender, RoutedEventArgs e)
		{
			ApplyCutoffSetting();
		}

		private void ApplyCutoffSetting(object sender, SelectionChangedEventArgs e)
		{
			ApplyCutoffSetting();
		}

		private void ApplyCutoffSetting(object sender, TextChangedEventArgs e)
		{
			ApplyCutoffSetting();
		}

		/// <summary>
		/// Rebuilds the cutoff in bytes from the checkbox, text and unit. Unparsable text counts as
		/// 0, and 5 with unit index 1 gives 5120. With no unit selected, the clone keeps its old
		/// value.
		/// </summary>
		private void ApplyCutoffSetting()
		{
			if (!_Initialized)
				return;
			int.TryParse(txtCutoffValue.Text, out int x);
			if (cbCutoff.IsChecked != true)
			{
				_ClonedSettings.LargeBlockCutoffPoint = 0;
			}
			else
			{
				switch (lbCutoffUnit.SelectedIndex)
				{
					case 0:
						_ClonedSettings.LargeBlockCutoffPoint = x;
						break;
					case 1:
						_ClonedSettings.LargeBlockCutoffPoint = x * 1024;
						break;
					case 2:
						_ClonedSettings.LargeBlockCutoffPoint = x * 1024 * 1024;
						break;
				}
			}
		}

		private void EditPalette_Click(object sender, RoutedEventArgs e)
		{
			// The editor starts from the current override, or from the PuTTY palette when none is
			// set; the clone changes only on OK.
			using (var dlg = new PaletteEditForm(_ClonedSettings.PaletteOverride ?? ConsolePalette.PuTTY))
				if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
					_ClonedSettings.PaletteOverride = dlg.Palette;
		}
	}

	/// <summary>
	/// Returns every value of the bound enum's type, for example as a list source; null or non-enum
	/// input gives an empty array. Results are cached per type in _ValueDict.
	/// </summary>
	public class EnumValueFetcher : IValueConverter
	{
		private System.Collections.Generic.Dictionary<Type, Array> _ValueDict = new System.Collections.Generic.Dictionary<Type, Array>();

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value == null)
				return new string[0];
			var type = value.GetType();
			if (!type.IsEnum)
				return new string[0];

			if (_ValueDict.TryGetValue(type, out Array cached))
				return cached;
			var values = Enum.GetValues(type);
			_ValueDict[type] = values;
			return values;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
