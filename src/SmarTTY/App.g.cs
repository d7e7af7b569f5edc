#pragma warning disable 1591

namespace SmarTTY {
    
    
    /// <summary>
    /// App
    /// </summary>
    public partial class App : System.Windows.Application {
        
        public App() {
            System.Windows.Forms.Application.EnableVisualStyles();
        }
        
    }
}

#pragma warning restore 1591
