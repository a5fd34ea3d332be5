using System.Windows.Controls;

namespace MSIGeneratorWPF.BAL.Controls
{
    /// <summary>
    /// A data grid that tells whether a cell is being edited, so that commands on its rows can
    /// wait until the edit is committed or cancelled.
    /// </summary>
    public class MsiGenDataGrid : DataGrid
    {
        public bool IsEditing { get; private set; }

        protected override void OnBeginningEdit(DataGridBeginningEditEventArgs e)
        {
            base.OnBeginningEdit(e);
            IsEditing = !e.Cancel;
        }

        protected override void OnCellEditEnding(DataGridCellEditEndingEventArgs e)
        {
            base.OnCellEditEnding(e);
            if (!e.Cancel)
            {
                IsEditing = false;
            }
        }
    }
}
