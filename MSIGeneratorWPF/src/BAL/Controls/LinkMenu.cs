using MSIGeneratorWPF.UI.Controls;

namespace MSIGeneratorWPF.BAL.Controls
{
    /// <summary>
    /// The header with the help menu and the licence message at the top of the settings window:
    /// the home screen header (HomeScreenHeader, whose root is still named LinkMenu1).
    /// </summary>
    public class LinkMenu : HomeScreenHeader
    {
    }
}
