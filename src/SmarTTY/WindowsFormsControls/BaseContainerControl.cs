using System.Windows.Forms;

public class BaseContainerControl : UserControl {}
