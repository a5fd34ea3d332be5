// Replacement for Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialogResult (Windows API Code Pack): how a file dialog was closed.
namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        Ok,
        Cancel
    }
}
