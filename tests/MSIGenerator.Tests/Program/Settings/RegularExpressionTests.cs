using System;
using BusinessLayer.Common;
using MSIGeneratorWPF.BAL;
using Xunit;

namespace MSIGenerator.Tests.Program.Settings
{
    /// <summary>
    /// The regular expression lists of the settings (job 14): RegularExpressionAddEdit builds a rule
    /// from the names of the chosen ActionType, and saving the settings keeps it as an inclusion
    /// only when its Incl is the text "Inclusion".
    /// </summary>
    public class RegularExpressionTests
    {
        [Fact]
        public void AnInclusionChosenInTheDialogIsSavedAsInclusion()
        {
            var rule = new RegularExpression(RegExpType.IniFiles, Enum.GetName(typeof(ActionType), (int)ActionType.Inclusion),
                AppliedToTypeForSnapFiles.FileName.ToString(), @"^setup\.ini$", string.Empty);

            Assert.Equal("Inclusion", rule.Incl);
            Assert.Equal(@"^setup\.ini$", rule.RegExp);
        }

        [Fact]
        public void APatternThatIsNoRegularExpressionIsDropped()
        {
            var rule = new RegularExpression(RegExpType.Shortcuts, "Exclusion", "Desktop", "[unclosed", string.Empty);

            Assert.Null(rule.RegExp);
        }
    }
}
