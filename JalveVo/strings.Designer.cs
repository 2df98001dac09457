namespace JalveVo
{
    /// <summary>
    /// The add-in's table of user-facing strings, from strings.resx; utils._ falls back to it.
    /// </summary>
    internal class strings
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("JalveVo.strings", typeof(strings).Assembly);
                }
                return resourceMan;
            }
        }
    }
}
