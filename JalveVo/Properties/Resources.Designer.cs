namespace JalveVo.Properties
{
    /// <summary>
    /// The ribbon's images, from Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("JalveVo.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static System.Drawing.Bitmap e_ribbon => (System.Drawing.Bitmap)ResourceManager.GetObject("e_ribbon");
        internal static System.Drawing.Bitmap password_btn => (System.Drawing.Bitmap)ResourceManager.GetObject("password_btn");
        internal static System.Drawing.Bitmap gear => (System.Drawing.Bitmap)ResourceManager.GetObject("gear");
        internal static System.Drawing.Bitmap e_ribbon2 => (System.Drawing.Bitmap)ResourceManager.GetObject("e_ribbon2");
        internal static System.Drawing.Bitmap attach => (System.Drawing.Bitmap)ResourceManager.GetObject("attach");
    }
}
