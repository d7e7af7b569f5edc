/*
 * Serializable GUI settings: window placements, display flags, which connection types are listed
 * and their sort order. _Timestamp is excluded from XML and only tracks file freshness.
 * WindowPlacement stores a window's bounds along with the screen layout at save time, and restores
 * them only when that layout is unchanged.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;

namespace VisualTTY
{
	public class CommonGUIPreferences
	{
		public WindowPlacement MainWindow;
		public WindowPlacement ConnectionWindow;

		public bool ProbeConnections;

		[XmlIgnore]
		public DateTime _Timestamp;

		public bool FullScreen;

		public bool Minimalistic;

		public ShownConnectionTypes ShownConnections = new ShownConnectionTypes { Serial = true, SSH = true, Telnet = true };
		public ConnectionSortMode SortMode = ConnectionSortMode.LastUse;

		public struct WindowPlacement
		{
			public Rectangle LastKnownConnectionWindowRectangle;
			public Rectangle[] ScreenRectanglesWhenWindowRectangleRemembered;

			public void Apply(Window wnd)
			{
				Rectangle[] TheScreenRectangles = Screen.AllScreens.Select(s => s.Bounds).ToArray();

				// Every screen's bounds must match in the same order. Otherwise, or if no
				// placement was ever saved, the window keeps its default startup location.
				if(ScreenRectanglesWhenWindowRectangleRemembered != null && TheScreenRectangles.SequenceEqual(ScreenRectanglesWhenWindowRectangleRemembered))
				{
					wnd.WindowStartupLocation = WindowStartupLocation.Manual;

					wnd.Top = LastKnownConnectionWindowRectangle.Top;
					wnd.Left = LastKnownConnectionWindowRectangle.Left;
					wnd.Width = LastKnownConnectionWindowRectangle.Width;
					wnd.Height = LastKnownConnectionWindowRectangle.Height;
				}
			}

			public void Save(Window wnd)
			{
				// WPF coordinates are doubles; the int casts truncate toward zero.
				LastKnownConnectionWindowRectangle = new Rectangle
				{
					X = (int)wnd.Left,
					Y = (int)wnd.Top,
					Width = (int)wnd.Width,
					Height = (int)wnd.Height
				};

				ScreenRectanglesWhenWindowRectangleRemembered = Screen.AllScreens.Select(s => s.Bounds).ToArray();
			}
		}
	}
}
