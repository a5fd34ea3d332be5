using System.Windows;

namespace BusinessLayer.Common.Messaging
{
    /// <summary>
    /// Default implementation of IMessageProvider interface.
    /// </summary>
    internal class DefaultMessagesProvider : IMessageProvider
    {
        /// <summary>
        /// Stores messages resources.
        /// </summary>
        private readonly ResourceDictionary _messages;

        /// <summary>
        /// Initializes a new instance of the DefaultMessagesProvider class.
        /// </summary>
        public DefaultMessagesProvider()
        {
            // InitializeComponent loads the entries declared in the DefaultMessages XAML. Without
            // it the dictionary stays empty and every lookup returns an empty string.
            var defaultMessages = new DefaultMessages();
            defaultMessages.InitializeComponent();
            _messages = defaultMessages;
        }

        /// <summary>
        /// Retrieves message by specified identifier
        /// </summary>
        /// <param name="id">Message identifier.</param>
        /// <returns>Message by specified identifier.</returns>
        public string GetMessage(string id)
        {
            // A missing id and a non-string value both give an empty string, never null or an
            // exception.
            if (!_messages.Contains(id))
            {
                return string.Empty;
            }

            var str = _messages[id] as string;
            return str ?? string.Empty;
        }
    }
}
