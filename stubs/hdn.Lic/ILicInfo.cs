// Replacement for hdn.Lic (licence-server client): the licence answer of a licence server.
using System;

namespace hdn.Lic
{
    public interface ILicInfo
    {
        /// <summary>
        /// The name of the customer the licence belongs to.
        /// </summary>
        string CustomerName { get; }

        /// <summary>
        /// Whether the server grants a licence for the product.
        /// </summary>
        bool IsLicensed(Lic.ProdDef product);

        /// <summary>
        /// The day the product's licence expires; default(DateTime) when it has none.
        /// </summary>
        DateTime ExpDate(ProdDomID product);
    }
}
