namespace CpuCoreParking3.Properties
{
    using System.Drawing;
    using System.Globalization;
    using System.Resources;

    internal static class Resources
    {
        private static ResourceManager _resourceManager;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (_resourceManager == null)
                {
                    _resourceManager = new ResourceManager("CpuCoreParking3.Properties.Resources", typeof(Resources).Assembly);
                }
                return _resourceManager;
            }
        }

        internal static CultureInfo Culture { get; set; }

        internal static Bitmap cpudatainfo16
        {
            get { return (Bitmap)ResourceManager.GetObject("cpudatainfo16", Culture); }
        }

        internal static Bitmap cpuperformanceinfo16
        {
            get { return (Bitmap)ResourceManager.GetObject("cpuperformanceinfo16", Culture); }
        }

        internal static Bitmap powerinfo16
        {
            get { return (Bitmap)ResourceManager.GetObject("powerinfo16", Culture); }
        }

        internal static Bitmap temperatureinfo16
        {
            get { return (Bitmap)ResourceManager.GetObject("temperatureinfo16", Culture); }
        }

        internal static Bitmap frequency16
        {
            get { return (Bitmap)ResourceManager.GetObject("frequency16", Culture); }
        }

        internal static Bitmap voltage16
        {
            get { return (Bitmap)ResourceManager.GetObject("voltage16", Culture); }
        }

        internal static Bitmap cpuloadinfo16
        {
            get { return (Bitmap)ResourceManager.GetObject("cpuloadinfo16", Culture); }
        }
    }
}
