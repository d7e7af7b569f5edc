/*
 * Maps a 0-to-1 fraction onto a ProgressBar, falling back to an animated marquee when it leaves
 * that range.
 */
using System.Windows.Forms;

public static class ProgressBarHelper {
    public static void SetProgress(ProgressBar self, double value) {
        // With Maximum 100, 0.5 gives 50 and -1 gives -100, which selects marquee.
        var intValue = (int)(value * self.Maximum);
        if (intValue < 0 || intValue > self.Maximum) { // Marquee mode, can scroll ahead
            self.Style = ProgressBarStyle.Marquee;
            return;
        }
        self.Style = ProgressBarStyle.Continuous;
        self.Value = intValue;
    }
}
