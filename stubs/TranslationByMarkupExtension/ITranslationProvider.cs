// Replacement for TranslationByMarkupExtension (localized texts): the source of translated texts.
namespace TranslationByMarkupExtension
{
    public interface ITranslationProvider
    {
        /// <summary>
        /// Returns the text for the key in the current UI culture, or null where it has none.
        /// </summary>
        object Translate(string key);
    }
}
