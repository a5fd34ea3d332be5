namespace BusinessLayer.Common.Events
{
    /// <summary>
    /// Sent through the messenger when the product information of the project (name, publisher,
    /// version) changed, so the views that show it read it again.
    /// </summary>
    public class ProductInfoEvent
    {
    }
}
