using System.Windows;

namespace Brimeto.Ribbon.DynaOne
{
    public partial class AddFilesUserControl
    {
        /// <summary>
        /// Files dropped on the control are handed, as the drop's IDataObject, to the
        /// AddFilesDropCommand of the data context, which must be a Model.
        /// </summary>
        private void UserControl_Drop(object sender, DragEventArgs e)
        {
            ((Model)DataContext).AddFilesDropCommand.Execute(e.Data);
        }
    }
}
