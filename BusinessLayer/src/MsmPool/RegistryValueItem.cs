/*
 * Registry value in the pool, adding its name and data to the shared registry item members.
 */
using BusinessLayer.MsmPool.Interfaces;

namespace BusinessLayer.MsmPool
{
    public class RegistryValueItem : RegistryItem, IRegistryValueItem
    {
        #region IRegistryValueItem Members

        public string Name { get; set; }

        public string Value { get; set; }

        #endregion
    }
}
