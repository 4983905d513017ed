/*
 * Code-behind that only loads the workspace view's XAML-defined layout.
 */
using System.Windows.Controls;

namespace GalveVex.App.Views;

public partial class WorkspaceView : UserControl
{
    public WorkspaceView()
    {
        InitializeComponent();
    }
}
