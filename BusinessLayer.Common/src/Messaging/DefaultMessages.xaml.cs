using System.Windows;

namespace BusinessLayer.Common.Messaging
{
    /// <summary>
    /// DefaultMessages
    /// </summary>
    public partial class DefaultMessages : ResourceDictionary
    {
        /// <summary>
        /// Default Messages
        /// </summary>
        public DefaultMessages() {
        }
    }
}
