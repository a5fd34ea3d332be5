using System;
using System.Globalization;
using TranslationByMarkupExtension;

namespace BusinessLayer.Common.Messaging
{
    /// <summary>
    /// Contains messages.
    /// </summary>
    public static class Messages
    {
        /// <summary>
        /// Identifiers of messages that callers pass to GetText by name.
        /// </summary>
        public const string SNAP1CRT_LABEL = "SNAP1CRT_LABEL";
        public const string SNAP2CRT_LABEL = "SNAP2CRT_LABEL";
        public const string CANCELLATION_PENDING = "CANCELLATION_PENDING";
        public const string COMPLETED_OK = "COMPLETED_OK";
        public const string LOG_CM = "LOG_CM";

        /// <summary>
        /// Stores messages provider
        /// </summary>
        private static IMessageProvider _provider;

        /// <summary>
        /// Culture that GetText forces onto the translation manager before each lookup. It starts
        /// as en-US.
        /// </summary>
        private static CultureInfo _culture;

        /// <summary>
        /// Initializes static members of the Messages class.
        /// </summary>
        static Messages()
        {
            _culture = new CultureInfo("en-US");
            _provider = new DefaultMessagesProvider();
        }

        /// <summary>
        /// Sets provider for messages.
        /// </summary>
        /// <param name="provider">Message provider.</param>
        public static void SetMessageProvider(IMessageProvider provider)
        {
            _provider = provider;
        }

        /// <summary>
        /// Returns text message by specified identifier.
        /// </summary>
        /// <param name="id">Message identifier.</param>
        /// <returns>Text message</returns>
        /// <exception cref="InvalidOperationException">Message provider is not set.</exception>
        public static string GetText(string id)
        {
            // This only throws after SetMessageProvider(null), because the static constructor
            // always installs a default provider.
            if (_provider == null)
            {
                throw new InvalidOperationException("Message provider is not set.");
            }

            // The language is reassigned only when its name differs, so repeated calls with the
            // same culture leave CurrentLanguage untouched.
            var current = TranslationManager.Instance.CurrentLanguage;
            if (!(current.Name.Equals(_culture.Name)))
                TranslationManager.Instance.CurrentLanguage = _culture;

            return TranslationManager.Instance.Translate(id).ToString();
        }

        /// <summary>
        /// Takes effect on the next GetText call, which switches the translation manager to this
        /// culture.
        /// </summary>
        public static void SetCultureIfno(CultureInfo culture)
        {
            _culture = culture;
        }
    }
}
