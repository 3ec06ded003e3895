/*
 * Modal dialog that returns a non-empty PFX password. OK stores the PasswordBox text in Password
 * and sets DialogResult to true, while Cancel sets it to false and leaves Password unset, so
 * callers should read Password only after ShowDialog returns true.
 */
using System.Windows;

namespace ConnectAudit.Desktop;

/// <summary>Collects a PFX password without using <see cref="Microsoft.VisualBasic.Interaction"/>.</summary>
public partial class PasswordPromptWindow : Window
{
    public string Password { get; private set; }

    public PasswordPromptWindow()
    {
        InitializeComponent();
        PasswordInput.Focus();
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        var p = PasswordInput.Password;
        // An empty entry shows a message and keeps the dialog open instead of closing with no
        // password.
        if (string.IsNullOrEmpty(p))
        {
            MessageBox.Show(this, "Enter a password for the PFX file.", "PFX password", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Password = p;
        DialogResult = true;
        Close();
    }

    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
