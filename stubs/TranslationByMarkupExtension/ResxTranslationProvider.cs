// Replacement for TranslationByMarkupExtension (localized texts): texts from a .resx resource of an assembly.
using System.Reflection;
using System.Resources;

namespace TranslationByMarkupExtension
{
    public class ResxTranslationProvider : ITranslationProvider
    {
        private readonly ResourceManager _resourceManager;

        public ResxTranslationProvider(string baseName, Assembly assembly)
        {
            _resourceManager = new ResourceManager(baseName, assembly);
        }

        public object Translate(string key)
        {
            try
            {
                return _resourceManager.GetObject(key);
            }
            catch (MissingManifestResourceException)
            {
                return null;
            }
        }

        /// <summary>
        /// The text for the key through the translation manager's current provider.
        /// </summary>
        public static string TranslateFromResource(string key)
        {
            return TranslationManager.Instance.Translate(key).ToString();
        }
    }
}
