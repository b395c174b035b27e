namespace SoltaVo.LanguageData
{
    using System.Resources;

    /// <summary>
    /// The resource class behind Messages.resx (English, the en-US fallback); other cultures come
    /// from satellite files Messages.xx-XX.resx.
    /// </summary>
    internal static class Messages
    {
        private static ResourceManager resourceManager;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceManager == null)
                {
                    resourceManager = new ResourceManager("SoltaVo.LanguageData.Messages", typeof(Messages).Assembly);
                }
                return resourceManager;
            }
        }
    }
}
