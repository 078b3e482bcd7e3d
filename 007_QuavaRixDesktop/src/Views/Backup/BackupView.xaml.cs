namespace QuavaRix.Desktop.Views.Backup;

/// <summary>The backup page: backups taken, made and restored.</summary>
public partial class BackupView : System.Windows.Controls.UserControl
{
    public BackupView() => InitializeComponent();
}
