// Replacement for hdn.Lic (licence-server client): the licence server's stand-in, which always refuses.
using System;

namespace hdn.Lic
{
    /// <summary>
    /// The answer of the licence server (CoreSvc). This stand-in has no licence server behind it:
    /// every answer refuses the licence, for every product.
    /// </summary>
    public class Lic : ILicInfo
    {
        /// <summary>
        /// The products a licence server grants licences for.
        /// </summary>
        public enum ProdDef
        {
            MSIGen
        }

        private Lic()
        {
        }

        /// <summary>
        /// Asks the licence server at the address and port for the licence. The stand-in's answer
        /// always refuses.
        /// </summary>
        public static ILicInfo CreateByCoreSvc(string address, int port)
        {
            return new Lic();
        }

        public string CustomerName
        {
            get { return string.Empty; }
        }

        public bool IsLicensed(ProdDef product)
        {
            return false;
        }

        public DateTime ExpDate(ProdDomID product)
        {
            return default(DateTime);
        }
    }
}
