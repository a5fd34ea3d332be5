using System.Xml.Linq;

namespace BusinessLayer.Snapshots.Snapshots.Attributes
{
    /// <summary>
    /// The "incl" attribute with the value "1": the compare puts it on every element it keeps in
    /// the result, so each kept element starts included; filtering later sets it to "0" for the
    /// elements it leaves out.
    /// </summary>
    public class InclAttribute : XAttribute
    {
        public InclAttribute()
            : base("incl", 1)
        {
        }
    }
}
