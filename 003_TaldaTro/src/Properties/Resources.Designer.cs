namespace TaldaTro.Properties
{
    using System.Drawing;
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// Typed access to Properties/Resources.resx: the ribbon XML and the ribbon images.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new ResourceManager("TaldaTro.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        internal static string Ribbon => ResourceManager.GetString("Ribbon", Culture);
        internal static Bitmap login_128 => (Bitmap)ResourceManager.GetObject("login_128", Culture);
        internal static Bitmap logout => (Bitmap)ResourceManager.GetObject("logout", Culture);
        internal static Bitmap settings => (Bitmap)ResourceManager.GetObject("settings", Culture);
        internal static Bitmap upload => (Bitmap)ResourceManager.GetObject("upload", Culture);
        internal static Bitmap Sync => (Bitmap)ResourceManager.GetObject("Sync", Culture);
        internal static Bitmap Update => (Bitmap)ResourceManager.GetObject("Update", Culture);
        internal static Bitmap UpdateNotification => (Bitmap)ResourceManager.GetObject("UpdateNotification", Culture);
        internal static Bitmap Logo => (Bitmap)ResourceManager.GetObject("Logo", Culture);
        internal static Bitmap DoubleLine => (Bitmap)ResourceManager.GetObject("DoubleLine", Culture);
    }
}
