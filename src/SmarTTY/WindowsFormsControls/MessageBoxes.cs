/*
 * Shows modal message boxes that all use the same caption. The question helpers return true only
 * when Yes is pressed, and YesNoCancel returns the raw DialogResult.
 */
using System;
using System.Windows.Forms;

public static class MessageBoxes {
    const string Caption = "SmarTTY";

    /// <summary>
    /// Shows only the exception's Message, without its type or stack trace.
    /// </summary>
    public static void Exception(Exception ex) {
        MessageBox.Show(ex.Message, Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    public static void Error(string text) {
        MessageBox.Show(text, Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    public static void Info(string text) {
        MessageBox.Show(text, Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    public static bool Ask(string text) {
        return MessageBox.Show(text, Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
    }

    public static bool AskWarn(string text) {
        return MessageBox.Show(text, Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
    }

    public static DialogResult YesNoCancel(string text) {
        return MessageBox.Show(text, Caption, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
    }
}
