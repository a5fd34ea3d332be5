// Replacement for TranslationByMarkupExtension (localized texts): the process-wide translation manager.
using System.Globalization;
using System.Threading;

namespace TranslationByMarkupExtension
{
    public class TranslationManager
    {
        private static readonly TranslationManager _instance = new TranslationManager();

        public static TranslationManager Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// The language of the texts: the UI culture of the calling thread.
        /// </summary>
        public CultureInfo CurrentLanguage
        {
            get { return Thread.CurrentThread.CurrentUICulture; }
            set { Thread.CurrentThread.CurrentUICulture = value; }
        }

        public ITranslationProvider TranslationProvider { get; set; }

        /// <summary>
        /// Returns the translated text; without a provider, or for a key the provider lacks,
        /// it returns the key itself marked with exclamation marks.
        /// </summary>
        public object Translate(string key)
        {
            var text = TranslationProvider?.Translate(key);
            return text ?? string.Format("!{0}!", key);
        }
    }
}
