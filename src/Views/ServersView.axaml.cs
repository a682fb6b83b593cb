/*
 * Avalonia code-behind whose constructor only loads the control's markup-defined layout.
 */
using Avalonia.Controls;

namespace ZalmeRa.App.Views;

public partial class ServersView : UserControl
{
    public ServersView()
    {
        // Builds the controls declared in the paired axaml file.
        InitializeComponent();
    }
}
