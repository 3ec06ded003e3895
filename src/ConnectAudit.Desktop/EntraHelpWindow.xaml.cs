/*
 * Code-behind for the help window: it loads the markup and closes the window when its Close button
 * is clicked.
 */
using System.Windows;

namespace ConnectAudit.Desktop;

/// <summary>
/// Help window for configuring the Entra app registration.
/// </summary>
public partial class EntraHelpWindow : Window
{
    public EntraHelpWindow()
    {
        InitializeComponent();
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
