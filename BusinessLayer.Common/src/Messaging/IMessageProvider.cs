namespace BusinessLayer.Common.Messaging
{
    /// <summary>
    /// Provides messages
    /// </summary>
    public interface IMessageProvider
    {
        /// <summary>
        /// Retrieves message by specified identifier
        /// </summary>
        /// <param name="id">Message identifier.</param>
        /// <returns>Message by specified identifier.</returns>
        string GetMessage(string id);
    }
}
