/*
 * Login screen code-behind that runs the view model's login command on Return when allowed, and
 * focuses the user box once attached.
 */
using Avalonia.Controls;
using Avalonia.Input;
using ZalmeRa.App.ViewModels;

namespace ZalmeRa.App.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();

        // Enter key triggers login
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Return)
            {
                // Return does nothing until DataContext is a LoginViewModel or while the command
                // refuses to execute.
                if (DataContext is LoginViewModel vm && vm.LoginCommand.CanExecute(null))
                    vm.LoginCommand.Execute(null);
            }
        };

        // Focus user box on load
        AttachedToVisualTree += (_, _) => UserBox.Focus();
    }
}
