/*
 * Builds the terminal's two eight-colour tables, in which the bits of the index choose which
 * channels are lit.
 */
using System.Drawing;
using System.Linq;
using ColorWrapper = VisualTTY.DeviceTerminal.DeviceTerminalSettings.ColorWrapper;

namespace VisualTTY
{
	//The 8 normal and 8 bright colours of the terminal (SGR 30-37/40-47 and their bold variants)
	public class ConsolePalette
	{
		public ColorWrapper[] NormalColors;
		public ColorWrapper[] BrightColors;

		static ColorWrapper[] Levels(int off, int on)
		{
			// Bit 0 lights red, bit 1 green and bit 2 blue. Example: index 6 with Levels(0, 187)
			// gives (0, 187, 187).
			return Enumerable.Range(0, 8).Select(i => (ColorWrapper)Color.FromArgb((i & 1) != 0 ? on : off, (i & 2) != 0 ? on : off, (i & 4) != 0 ? on : off)).ToArray();
		}

		public static ConsolePalette PuTTY => new ConsolePalette { NormalColors = Levels(0, 187), BrightColors = Levels(85, 255) };

		public ConsolePalette Clone()
		{
			// New arrays, so assigning an entry in the copy leaves the original's arrays
			// unchanged; null arrays stay null.
			return new ConsolePalette { NormalColors = (ColorWrapper[])NormalColors?.Clone(), BrightColors = (ColorWrapper[])BrightColors?.Clone() };
		}
	}
}
