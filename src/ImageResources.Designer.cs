using System.Drawing;
using System.Globalization;
using System.Resources;

namespace App.Detection
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute( "System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class ImageResources
    {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        internal ImageResources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute( global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ( object.ReferenceEquals( resourceMan, null))
                {
                    resourceMan = new ResourceManager( "\u00A0.′", typeof( ImageResources).Assembly);
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute( global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture
        {
            get => resourceCulture;
            set => resourceCulture = value;
        }

        public static global::System.Drawing.Bitmap LoadTreeNodeImage() => (Bitmap) ResourceManager.GetObject( App.StringTable.GetString263(), resourceCulture);

        public static global::System.Drawing.Bitmap LoadBlurIcon() => (Bitmap) ResourceManager.GetObject( App.StringTable.GetString264(), resourceCulture);

        public static global::System.Drawing.Bitmap LoadCameraIcon() => (Bitmap) ResourceManager.GetObject( App.StringTable.GetString265(), resourceCulture);

        public static global::System.Drawing.Bitmap LoadVideoIcon() => (Bitmap) ResourceManager.GetObject( App.StringTable.GetString266(), resourceCulture);

        public static global::System.Drawing.Bitmap LoadExportIcon() => (Bitmap) ResourceManager.GetObject( App.StringTable.GetString267(), resourceCulture);

        public static global::System.Drawing.Bitmap LoadPluginIcon() => (Bitmap) ResourceManager.GetObject( App.StringTable.GetString268(), resourceCulture);

        public static global::System.Drawing.Bitmap LoadHelpIcon() => (Bitmap) ResourceManager.GetObject( App.StringTable.GetString269(), resourceCulture);
    }
}
