/*
 * Picks the 16x16 icon for a row from two bound values: the first is read both as a node type and
 * as a system resource type, the second as a change state. A system resource kind wins first.
 * Next, a File or FolderLink node gets a folder icon for its state. Any other node gets a generic
 * plus, delete or edit icon, and anything else gets no image.
 */
using System;
using System.Windows.Data;
using MSIGeneratorWPF.BAL;
using System.Windows.Media.Imaging;
using BusinessLayer;
using System.Globalization;

namespace MSIGeneratorWPF.UI.Controls
{
	public class ActionTypeToImageConverter: IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			BusinessLayer.TreeProcessing.ImportExport.TNode.NodeType nodeType;
			// The result of TryParse is ignored, so text that does not parse leaves the variable
			// at its enum default instead of failing; ToString is called directly, so neither
			// value may be null.
			Enum.TryParse(values[0].ToString(), out nodeType);
			State nodeState;
			Enum.TryParse(values[1].ToString(), out nodeState);

            SystemResourcesItem.SystemResourceType systemResourceType;
            // The same first value is parsed a second time so one binding can serve both resource
            // rows and file tree nodes; the text "Printer", for example, returns the printer icon
            // before any node check runs.
            Enum.TryParse(values[0].ToString(), out systemResourceType);

            switch (systemResourceType)
            {
                case SystemResourcesItem.SystemResourceType.Service:
                    return new BitmapImage(new Uri("/MsiGenerator;component/Images/Service.png", UriKind.Relative));
                case SystemResourcesItem.SystemResourceType.Printer:
                    return new BitmapImage(new Uri("/MsiGenerator;component/Images/Printer.png", UriKind.Relative));
                case SystemResourcesItem.SystemResourceType.NetworkDrive:
                    return new BitmapImage(new Uri("/MsiGenerator;component/Images/NetworkDrive.png", UriKind.Relative));
                case SystemResourcesItem.SystemResourceType.NetworkConnection:
                    return new BitmapImage(new Uri("/MsiGenerator;component/Images/NetworkConnection.png", UriKind.Relative));
                case SystemResourcesItem.SystemResourceType.EnvVar:
                    return new BitmapImage(new Uri("/MsiGenerator;component/Images/CMD.png", UriKind.Relative));
            }

            // These three checks must stay ahead of the generic state checks below, or a changed
            // File would get the plain edit icon instead of the edited folder icon.
            if ((nodeType == BusinessLayer.TreeProcessing.ImportExport.TNode.NodeType.File || nodeType == BusinessLayer.TreeProcessing.ImportExport.TNode.NodeType.FolderLink) && nodeState == State.Changed)
				return new BitmapImage(new Uri("/MsiGenerator;component/UI/Images/folder_icon_edited_16x16.png", UriKind.Relative));

			if ((nodeType == BusinessLayer.TreeProcessing.ImportExport.TNode.NodeType.File || nodeType == BusinessLayer.TreeProcessing.ImportExport.TNode.NodeType.FolderLink) && nodeState == State.Added)
				return new BitmapImage(new Uri("/MsiGenerator;component/UI/Images/folder_icon_added_16x16.png", UriKind.Relative));

			if ((nodeType == BusinessLayer.TreeProcessing.ImportExport.TNode.NodeType.File || nodeType == BusinessLayer.TreeProcessing.ImportExport.TNode.NodeType.FolderLink) && nodeState == State.Removed)
				return new BitmapImage(new Uri("/MsiGenerator;component/UI/Images/folder_icon_deleted_16x16.png", UriKind.Relative));

			if ((nodeState == State.Added))
				return new BitmapImage(new Uri("/MsiGenerator;component/UI/Images/operation_plus_16x16.png", UriKind.Relative));
			if ((nodeState == State.Removed))
				return new BitmapImage(new Uri("/MsiGenerator;component/UI/Images/operation_delete_16x16.png", UriKind.Relative));
			if ((nodeState == State.Changed || nodeState == State.Changed))
				return new BitmapImage(new Uri("/MsiGenerator;component/UI/Images/operation_edit_16x16.png", UriKind.Relative));

			return null;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			// Only Convert is supported, so a binding that uses this converter must be one-way.
			throw new NotImplementedException();
		}
	}
}
