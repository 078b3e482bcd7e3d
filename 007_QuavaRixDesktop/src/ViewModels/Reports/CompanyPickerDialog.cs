using System.Linq;

using QuavaRix.Desktop.ViewModels.BackOffice;
using QuavaRix.Domain.Reports;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Reports;

/// <summary>A company with the box that decides whether it is in the printing page.</summary>
public sealed partial class CompanyOption : ObservableObject
{
	public CompanyOption(CompanyStock company, bool selected)
	{
		_isSelected = selected;
		Company = company;
	}

	public CompanyStock Company { get; }

	public string Name => Company.Name;

	public string Subtitle => Company.Subtitle;

	/// <summary>Ticked, the company goes onto the pages; unticked it is left out.</summary>
	[ObservableProperty]
	private bool _isSelected;
}

/// <summary>Gathers which companies the company-wise stock register prints pages for, with a search
/// to narrow the list.</summary>
public sealed partial class CompanyPickerDialog : PageDialog<IReadOnlySet<string>>
{
	private readonly CompanyPicker _picker;

	public CompanyPickerDialog(CompanyPicker picker)
	{
		// The picker owns the search, the ticks and the result; this dialog only mirrors it.
		_picker = picker;
		// Builds the first rows and status before the dialog is shown.
		Refresh();
	}

	public override string Title => "Company-wise Stock";

	public override string Subtitle => "Choose which companies to include";

	public override string Icon => "building-2";

	public override double Width => 520;

	public override string SubmitLabel => "Generate";

	public override bool CanSubmit => _picker.CanGenerate;

	/// <summary>The filter box's watermark.</summary>
	public string SearchHint => "Search company…";

	/// <summary>What the list says when the search matches nothing.</summary>
	public string NoMatch => "No company matches that search.";

	/// <summary>Whether the search leaves any company to show.</summary>
	public bool HasRows => Rows.Count > 0;

	/// <summary>The label of the link that ticks or clears the companies in view.</summary>
	public string SelectAllLabel => _picker.SelectAllLabel;

	/// <summary>Whether every company in view is ticked; setting it ticks or clears them all.</summary>
	public bool AllVisibleSelected
	{
		get => _picker.AllVisibleSelected;
		set
		{
			// Acts only on the companies the current search lets through; hidden ticks are kept.
			_picker.ToggleVisible(value);
			Refresh();
		}
	}

	/// <summary>Whether there are companies in view to tick or clear at once.</summary>
	public bool CanToggleVisible => _picker.CanToggleVisible;

	/// <summary>How many companies are ticked, as the picker words it.</summary>
	public string SelectedCount => _picker.SelectedCount;

	/// <summary>The line above the generate button.</summary>
	public string Status => _picker.Status;

	/// <summary>Whether the status line reads as an error.</summary>
	public bool StatusIsError => _picker.StatusIsError;

	[RelayCommand]
	private void Toggle(CompanyOption? row)
	{
		if (row is null)
		{
			return;
		}

		// The tick is toggled in the picker by name. The row itself is thrown away and rebuilt by
		// Refresh, so a row's own IsSelected is never read back.
		_picker.Toggle(row.Name);
		Refresh();
	}

	/// <inheritdoc />
	public override void Submit()
	{
		// CanGenerate is checked again here because Submit can be reached without the button's
		// CanSubmit gate.
		if (_picker.CanGenerate)
		{
			Complete(_picker.Generate());
		}
	}

	/// <summary>Refilters the rows to the search as typed; narrowing it only hides rows — the choices
	/// made behind it stay made.</summary>
	[ObservableProperty]
	private string _search = string.Empty;

	partial void OnSearchChanged(string value)
	{
		// The picker narrows what is visible, and the following Refresh rebuilds the rows to
		// match.
		_picker.Type(value);
		Refresh();
	}

	/// <summary>The companies the filter lets through, each with its tick.</summary>
	[ObservableProperty]
	private IReadOnlyList<CompanyOption> _rows = Array.Empty<CompanyOption>();

	private void Refresh()
	{
		// New row objects are made on every refresh, with each tick read fresh from the picker, so
		// rows are never kept in step by hand.
		Rows = [.. _picker.Visible.Select(c => new CompanyOption(c, _picker.IsSelected(c.Name)))];
		OnPropertyChanged(nameof(HasRows));
		OnPropertyChanged(nameof(SelectAllLabel));
		OnPropertyChanged(nameof(AllVisibleSelected));
		OnPropertyChanged(nameof(CanToggleVisible));
		OnPropertyChanged(nameof(SelectedCount));
		OnPropertyChanged(nameof(Status));
		OnPropertyChanged(nameof(StatusIsError));
		// Passes the change on to the base dialog after every refresh, so CanSubmit is looked at
		// again.
		Changed();
	}
}
