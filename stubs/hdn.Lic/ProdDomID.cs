// Replacement for hdn.Lic (licence-server client): the products whose expiry dates a licence server reports.
namespace hdn.Lic
{
    public enum ProdDomID
    {
        MSIGen
    }
}
