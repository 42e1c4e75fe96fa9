namespace CustomerFirmwareUpdater.Properties
{
    /// <summary>
    /// Strongly typed access to the images in Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new global::System.Resources.ResourceManager("CustomerFirmwareUpdater.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Drawing.Bitmap button_close_hover
        {
            get
            {
                return (global::System.Drawing.Bitmap)ResourceManager.GetObject("button_close_hover");
            }
        }

        internal static global::System.Drawing.Bitmap button_close_normal
        {
            get
            {
                return (global::System.Drawing.Bitmap)ResourceManager.GetObject("button_close_normal");
            }
        }

        internal static global::System.Drawing.Bitmap PSD_08
        {
            get
            {
                return (global::System.Drawing.Bitmap)ResourceManager.GetObject("PSD_08");
            }
        }
    }
}
