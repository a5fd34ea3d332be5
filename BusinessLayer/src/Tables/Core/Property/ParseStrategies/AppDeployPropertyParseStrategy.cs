using System.Xml.Linq;

namespace BusinessLayer.Tables.Core.Property.ParseStrategies
{
    /// <summary>
    /// Property table parse strategy for "AppDeploy".
    /// </summary>
    internal class AppDeployPropertyParseStrategy : PropertyBase, IPropertyParseStrategy
    {
        /// <summary>
        /// The AppDeploy directory strategy compares the drive of every captured folder with
        /// ROOTDRIVE, so ROOTDRIVE is set to the system drive root (such as "C:\") when the table
        /// lacks it: folders there need no drive directory of their own.
        /// </summary>
        public override void Parse(XDocument document)
        {
            AddMissingRecord("ROOTDRIVE", System.Environment.GetEnvironmentVariable("SystemDrive") + "\\");
        }
    }
}
