using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BusinessLayer;
using BusinessLayer.DiffModel;
using BusinessLayer.Utils;
using MSIGeneratorWPF.BAL;
using Xunit;

namespace MSIGenerator.Tests.Program
{
    /// <summary>
    /// Steps on the job paths that the windows reach: the blank project that "Create a blank
    /// project" copies, and the tabs of the exclusion list window that "Add to exclusion list" picks
    /// by the kind of rule it means.
    /// </summary>
    public class JobPathFaultsTests
    {
        [Fact]
        public void BlankProjectTemplate_LoadsAsAnEmptyProject_AsTheEditorLoadsIt()
        {
            // GeneralConfiguration.NewMgpTemplatePath: Templates\template.mgp under the program folder.
            string template = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "template.mgp");

            DiffFile project = new TSerializer<DiffFile>().Load(template);

            // The editor's first steps on a loaded project (CreateMSIWrapper_v3_0.UpdateCreateMsiNewForm)
            // count the files and registry values of its trees.
            Assert.All(project.LocalDrives.FilesInfo(IncExcl.Include).Values, count => Assert.Equal(0u, count));
            Assert.All(project.Registry.RegistryValuesInfo(IncExcl.Include).Values, count => Assert.Equal(0u, count));
            Assert.Empty(project.LocalDrives.Drives);
            Assert.Empty(project.Registry.RootKeys);
        }

        [Fact]
        public void ExclusionListWindow_EachTabAddsTheRuleKindItShows()
        {
            // StandardExclusionFileEdit adds a rule of the kind (ResourceType)tab.SelectedIndex; its
            // callers select the tab of the kind they mean by that index.
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "MSIGeneratorWPF")))
            {
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            }
            XDocument window = XDocument.Load(Path.Combine(folder, "MSIGeneratorWPF", "src", "StandardExclusionFileEdit.xaml"));

            var headers = window.Descendants().Where(element => element.Name.LocalName == "TabItem").Select(tab => (string)tab.Attribute("Header"));

            Assert.Equal(Enum.GetNames(typeof(ResourceType)).Select(kind => "{x:Static bal:ResourceType." + kind + "}"), headers);
        }
    }
}
