using System.Windows.Controls;
using QuavaRix.Desktop.ViewModels.Users;

namespace QuavaRix.Desktop.Views.Users;

public partial class UsersView : UserControl
{
    public UsersView()
    {
        // The user and password dialogs bind through this view's markup; the handlers below fill
        // in their passwords.
        InitializeComponent();
    }

    // PasswordBox can't bind (the password isn't a dependency property by design).
    // We push it into the dialog on every change — fine, it only exists in dialogs.

    private void NewPassword_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        // Both checks must pass: a PasswordBox outside a user form leaves the dialog untouched.
        if (sender is PasswordBox pb && pb.DataContext is UserFormDialog d)
            d.Password = pb.Password;
    }

    /// <summary>
    /// Same push as for a new user, but only into a change-password dialog.
    /// </summary>
    private void ChangedPassword_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is PasswordBox pb && pb.DataContext is ChangePasswordDialog d)
            d.Password = pb.Password;
    }
}
