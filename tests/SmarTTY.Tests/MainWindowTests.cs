using System;
using System.Drawing;
using System.IO;
using VisualTTY;
using Xunit;

public class MainWindowTests
{
    // Job 6: the GUI preferences are written to GUIPreferences.xml and read back when the file changes on disk.
    [Fact]
    public void GuiPreferences_SaveAndReloadPlacementAndConnectionListOptions()
    {
        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SmarTTY", "GUIPreferences.xml");
        byte[] backup = File.Exists(file) ? File.ReadAllBytes(file) : null;
        try
        {
            var prefs = GuiPreferencesStore.Current;
            prefs.MainWindow = new CommonGUIPreferences.WindowPlacement { LastKnownConnectionWindowRectangle = new Rectangle(10, 20, 800, 600), ScreenRectanglesWhenWindowRectangleRemembered = new[] { new Rectangle(0, 0, 1920, 1080) } };
            prefs.ConnectionWindow = new CommonGUIPreferences.WindowPlacement { LastKnownConnectionWindowRectangle = new Rectangle(5, 6, 300, 400) };
            prefs.FullScreen = true;
            prefs.Minimalistic = true;
            prefs.ProbeConnections = true;
            prefs.SortMode = ConnectionSortMode.Name;
            prefs.ShownConnections = new ShownConnectionTypes { SSH = true, Serial = false, Telnet = true };
            GuiPreferencesStore.Save();
            Assert.True(File.Exists(file));
            Assert.Same(prefs, GuiPreferencesStore.Current);

            File.SetLastWriteTime(file, DateTime.Now.AddMinutes(1)); // another instance saved them
            var loaded = GuiPreferencesStore.Current;
            Assert.NotSame(prefs, loaded);
            Assert.Equal(new Rectangle(10, 20, 800, 600), loaded.MainWindow.LastKnownConnectionWindowRectangle);
            Assert.Equal(new[] { new Rectangle(0, 0, 1920, 1080) }, loaded.MainWindow.ScreenRectanglesWhenWindowRectangleRemembered);
            Assert.Equal(new Rectangle(5, 6, 300, 400), loaded.ConnectionWindow.LastKnownConnectionWindowRectangle);
            Assert.True(loaded.FullScreen && loaded.Minimalistic && loaded.ProbeConnections);
            Assert.Equal(ConnectionSortMode.Name, loaded.SortMode);
            Assert.True(loaded.ShownConnections.SSH && !loaded.ShownConnections.Serial && loaded.ShownConnections.Telnet);
        }
        finally
        {
            if (backup != null)
                File.WriteAllBytes(file, backup);
            else
                File.Delete(file);
        }
    }
}
