/*
 * A modal sign-in dialog. ShowDialogAsync pre-fills the workspace and email, and its task ends
 * when the window closes. On submit it yields a LoginInput built from the boxes, with each empty
 * box as ""; on cancel or any other close it yields null.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Core.Desktop.Models;

namespace Core.Desktop.Views;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
    }

    /// <summary>Asks for the credentials; null when the dialog is cancelled or closed.</summary>
    public static Task<LoginInput?> ShowDialogAsync(Window owner, string? tenant, string? email)
    {
        var dialog = new LoginWindow();
        dialog.TenantBox.Text = tenant;
        dialog.EmailBox.Text = email;
        return dialog.ShowDialog<LoginInput?>(owner);
    }

    private void OnSubmit(object? sender, RoutedEventArgs e) =>
        Close(new LoginInput(TenantBox.Text ?? "", EmailBox.Text ?? "", PasswordBox.Text ?? "", MfaCodeBox.Text ?? ""));

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(null);
}
