using System.ComponentModel;
partial class EnumComboBox
{
     // Required designer variable.
    private System.ComponentModel.IContainer components = null;

    // Clean up any resources being used.
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    // Required method for Designer support - do not modify 
    // the contents of this method with the code editor.
    private void InitializeComponent()
    {
        this.SuspendLayout();
        // 
        // EnumComboBox
        // 
        this.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.ResumeLayout(false);

    }
}
