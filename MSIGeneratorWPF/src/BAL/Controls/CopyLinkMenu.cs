namespace MSIGeneratorWPF.BAL.Controls
{
    /// <summary>
    /// The same header as <see cref="LinkMenu"/>, in the v3_0 settings window.
    /// </summary>
    public class CopyLinkMenu : LinkMenu
    {
    }
}
