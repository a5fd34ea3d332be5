/*
 * Checks how ServiceInstallBase.Dependency is built from the values of a captured service key,
 * which are set on its static KeyRecords.
 */
using BusinessLayer.Tables;
using BusinessLayer.Tables.Registry;
using BusinessLayer.Tables.Services;
using MSILayer;
using MSILayer.ColumnDataTypes;
using Xunit;

namespace MSIGenerator.Tests.BusinessLayer
{
    /// <summary>
    /// The ServiceInstall row's Dependencies, from the values of the captured service key.
    /// </summary>
    public class ServiceInstallTests
    {
        /// <summary>
        /// The same string serves as the formatted value and both raw values, and the component is
        /// left at DefaultComponentId.
        /// </summary>
        private static RegistryRecord Value(string name, string realValue)
        {
            return new RegistryRecord(name, RegistryRoots.HKLM, new RegPath(@"SYSTEM\CurrentControlSet\Services\AppSvc"), new Formatted(name),
                new Formatted(realValue), RegistryBase.DefaultComponentId, name, realValue, realValue, 0, null);
        }

        [Fact]
        public void Dependency_ListsEachLoadOrderGroupOfACapturedMultiString()
        {
            ServiceInstallBase.KeyRecords = new[] { Value("DependOnService", "Tcpip"), Value("DependOnGroup", "TDI[~]NetBIOSGroup") };

            // Trace: "Tcpip" gives "Tcpip[~]". Each group of DependOnGroup gets a "+" prefix,
            // giving "+TDI[~]+NetBIOSGroup[~]", and a final "[~]" ends the list.
            Assert.Equal("Tcpip[~]+TDI[~]+NetBIOSGroup[~][~]", ServiceInstallBase.Dependency.ToString());
        }
    }
}
