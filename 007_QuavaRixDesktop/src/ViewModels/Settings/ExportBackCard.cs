using QuavaRix.Data;
using QuavaRix.Desktop.Startup;
using QuavaRix.Migration.Move;
using QuavaRix.Desktop.Support;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>
/// Settings ▸ Advanced ▸ Return to QuavaRix 1.x. Writes the shop's data out of the new database as a file the
/// old QuavaRix can open, either as a separate file in the backups folder or as agripos.db where the old
/// QuavaRix looks for it.
///
/// Two commands rather than one on purpose. Writing a file changes nothing, so it is offered on its own.
/// Putting the data back is a different step and says so.
/// </summary>
public sealed partial class ExportBackCard : ObservableObject
{
	private readonly SettingsViewModel _page;

	public ExportBackCard(SettingsViewModel page)
	{
		_page = page;
		// Starts true, so nothing is shown as failed before anything has run.
		_resultOk = true;
	}

	/// <summary>True on a server's main PC, not on a till.</summary>
	public bool IsAvailable => _page.Backend.OnServer && !_page.Backend.IsTill;

	/// <summary>
	/// Both commands share CanRun, so setting Busy has to re-query both of them.
	/// </summary>
	[ObservableProperty, NotifyCanExecuteChangedFor(nameof(WriteFileCommand), nameof(PutBackCommand))]
	private bool _busy;

	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasResult))]
	private string? _result;

	[ObservableProperty]
	private bool _resultOk;

	/// <summary>Shown above the buttons.</summary>
	public bool HasResult => Result is not null;

	public string Note =>
		"For Fenrelia support only. If this shop must go back to the old QuavaRix (1.x), support writes its data out of the new database " +
		"as a file the old QuavaRix can open.";

	private bool CanRun() => !Busy;

	[RelayCommand(CanExecute = nameof(CanRun))]
	private async Task WriteFile()
	{
		// The permission check comes before the question, so a user without the right never sees
		// the dialog.
		if (!MayRun()) return;
		if (!await _page.ShowAsync<bool>(new Admin.QuestionDialog(
			    "Write a file for QuavaRix 1.x?", "QuavaRix writes all of this shop's data into a new file the old QuavaRix (1.x) can open.",
			    new[] { "Nothing in this PC's data is changed, and no file is replaced: the new file goes into Documents\\AgriPOS_Backups.", "Use it only as Fenrelia support tells you. Bills entered after it is written are not in it." },
			    "Write the file", "Cancel", "BtnPrimary", "brand", "file-down", width: 500)))
			return;

		await Run(target =>
		{
			// The local timestamp in the name keeps runs apart down to the second; Free handles
			// two runs in the same second.
			var into = Free(Path.Combine(_page.Backend.LocalBackups.BackupDirectory(), $"agripos-for-1.x-{_page.Backend.Clock.LocalNow:yyyyMMdd_HHmmss}.db"));
			var result = ExportBack.Write(target, into);
			return $"Written and checked: {result.Path} ({Support.Fmt.Count(result.Rows)} records in {result.Tables} tables).{Skipped(result)}";
		});
	}

	[RelayCommand(CanExecute = nameof(CanRun))]
	private async Task PutBack()
	{
		if (!MayRun()) return;
		if (!await _page.ShowAsync<bool>(new Admin.QuestionDialog(
			    "Put the data back for QuavaRix 1.x?", "Only with Fenrelia support, just before the old QuavaRix (1.x) is installed again on this PC.",
			    new[]
			    {
				    "QuavaRix writes this shop's data as agripos.db where the old QuavaRix looks for it. A file already there is renamed and kept, never replaced; the file from before the move is not touched.",
				    "From then on use ONE QuavaRix only. Whatever is entered in the old QuavaRix is not in this one, and the other way round.",
				    "This QuavaRix keeps its own data as it is.",
			    },
			    "Put the data back", "Cancel", "BtnDanger", "danger", "undo-2", width: 540)))
			return;

		await Run(target =>
		{
			// Passing null leaves the destination to ExportBack; the clock goes along for the name
			// of any file that is renamed and kept.
			var result = ExportBack.RestoreLegacyFile(target, null, _page.Backend.Clock);
			// Logged as a warning because this step, unlike writing a separate file, places a file
			// where the old QuavaRix reads it.
			AppLog.Warn($"Return to QuavaRix 1.x: the shop's data was written to {result.Path} ({result.Rows} records){(result.MovedAside is null ? string.Empty : "; the file there was kept as " + result.MovedAside)}.");
			return $"Written and checked: {result.Path} ({Support.Fmt.Count(result.Rows)} records in {result.Tables} tables)." +
				    (result.MovedAside is null ? string.Empty : " The file that was there is kept as " + Path.GetFileName(result.MovedAside) + ".") +
				    Skipped(result);
		});
	}

	[RelayCommand]
	private void CopyResult()
	{
		// Taken into a local once so the null check and the copy use the same value.
		var text = Result;
		if (text is not null && ClipboardText.TryCopy(text))
			_page.Toasts.Success("Copied.", "Return to QuavaRix 1.x");
	}

	private bool MayRun()
	{
		if (_page.UserCan("restoreBackup")) return true;
		_page.Toasts.Error("Only an Admin can write the shop's data for QuavaRix 1.x.", "Return to QuavaRix 1.x");
		return false;
	}

	/// <summary>Runs only on a PostgreSQL database; on any other target it does nothing. The listed
	/// exceptions are reported on the card; anything else is not caught here.</summary>
	private async Task Run(Func<PostgreSqlTarget, string> work)
	{
		// Returns before Busy is set, so on any other target the commands stay enabled and the
		// previous Result stays as it was.
		if (_page.Backend.Db.Target is not PostgreSqlTarget target) return;
		Busy = true;
		// Cleared first so a result from an earlier run is never shown while this run is working.
		Result = null;
		try
		{
			// The export runs off the UI thread; Busy keeps both commands disabled until the
			// finally block clears it, so two runs cannot overlap.
			Result = await Task.Run(() => work(target));
			ResultOk = true;
		}
		catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException or NpgsqlException or SqliteException)
		{
			AppLog.Error("Return to QuavaRix 1.x", ex);
			Result = "The file was not written: " + ex.Message + " Nothing was changed.";
			ResultOk = false;
		}
		finally { Busy = false; }
	}

	// An empty list adds nothing to the message.
	private static string Skipped(ExportBack.Result result) =>
		result.Skipped.Count == 0 ? string.Empty : " Left out (the old QuavaRix does not know them): " + string.Join("; ", result.Skipped) + ".";

	/// <summary>The first name that does not exist yet, the .db becoming -2.db and so on.</summary>
	private static string Free(string path)
	{
		var candidate = path;
		// Counting starts at 2 and stops at the first free name, so an existing file is never
		// overwritten; x.db then gives x-2.db, x-3.db and so on. Another file created between the
		// check and the write is not covered.
		for (var n = 2; File.Exists(candidate); n++)
			candidate = Path.Combine(Path.GetDirectoryName(path)!, $"{Path.GetFileNameWithoutExtension(path)}-{n}{Path.GetExtension(path)}");
		return candidate;
	}
}
