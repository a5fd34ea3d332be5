using System.Xml.Linq;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Services.ParseStrategies
{
    using DataLayer;

    // ReSharper disable once InconsistentNaming
    class AppDeployServiceInstallParseStrategy : ServiceInstallBase, IServiceInstallParseStrategy
    {
        /// <summary>
        /// This strategy adds and updates nothing; parsing a document with it leaves the service
        /// tables unchanged.
        /// </summary>
        public void Parse(XDocument document)
        {
        }
    }
}
