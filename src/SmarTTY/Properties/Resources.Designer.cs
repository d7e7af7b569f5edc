namespace SmarTTY.Properties {
    [System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCode]
    internal class Resources {
        private static System.Resources.ResourceManager resourceMan;
        private static System.Globalization.CultureInfo resourceCulture;

        internal Resources() {
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager {
            get {
                if (resourceMan == null) {
                    resourceMan = new System.Resources.ResourceManager("SmarTTY.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        // Menu images (16x16). The art is missing: blank placeholders of the size the menus expect.
        static System.Drawing.Bitmap _CopyHS, _PasteHS, _add16, _delete16;
        internal static System.Drawing.Bitmap CopyHS => _CopyHS ?? (_CopyHS = new System.Drawing.Bitmap(16, 16));
        internal static System.Drawing.Bitmap PasteHS => _PasteHS ?? (_PasteHS = new System.Drawing.Bitmap(16, 16));
        internal static System.Drawing.Bitmap add16 => _add16 ?? (_add16 = new System.Drawing.Bitmap(16, 16));
        internal static System.Drawing.Bitmap delete16 => _delete16 ?? (_delete16 = new System.Drawing.Bitmap(16, 16));
    }
}
