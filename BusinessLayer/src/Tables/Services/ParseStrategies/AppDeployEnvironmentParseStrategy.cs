/*
 * Environment parse strategy for "AppDeploy" whose Parse ignores the document. Its rows come only
 * from the inherited Fill, which reads existing Registry rows.
 */
using System.Xml.Linq;
using BusinessLayer.Tables.Interfaces;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Services.ParseStrategies
{
    /// <summary>
    /// Environment table parse strategy for \"AppDeploy\"
    /// </summary>
    class AppDeployEnvironmentParseStrategy : EnvironmentBase, IEnvironmentParseStrategy
    {
        #region Public Methods

        public void Parse(XDocument document)
        {
        }

        #endregion
    }
}
