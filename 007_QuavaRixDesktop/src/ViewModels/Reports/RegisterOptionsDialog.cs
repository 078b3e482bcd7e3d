using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;

using QuavaRix.Desktop.ViewModels.BackOffice;
using QuavaRix.Domain.Reports;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Reports;

/// <summary>One fan of checkboxes — a row of chips and a flyout of options — for a list the register
/// can be narrowed to.
/// It serves every list alike, which is why its status lines are spelled out in full from the plural
/// it is given: "All categories", a name or two, or "5 categories".</summary>
public sealed partial class PickList : ObservableObject
{
	public PickList(string label, string plural, string icon, IReadOnlyList<string> names,
					IReadOnlyCollection<string>? chosen)
	{
		Label = label;
		Plural = plural;
		Icon = icon;
		// Options with no prior choice start unticked, so a list with nothing remembered reads as
		// "All". Remembered names no longer in the table are simply dropped.
		Options = [.. names.Select(n => new ColumnOption(n, chosen?.Contains(n) == true))];

		foreach (var option in Options)
		{
			// Any tick fans out to IsAll, Summary and Chosen, because all three are computed from
			// the boxes and hold no state of their own.
			option.PropertyChanged += delegate { Refresh(); };
		}
	}

	/// <summary>Whether the flyout of options is open.</summary>
	[ObservableProperty]
	private bool _isOpen;

	/// <summary>The heading of the whole control: "Category".</summary>
	public string Label { get; }

	/// <summary>The plural used in the status line: "categories".</summary>
	public string Plural { get; }

	public string Icon { get; }

	public IReadOnlyList<ColumnOption> Options { get; }

	public bool HasOptions => Options.Count > 0;

	/// <summary>"All categories"—what the row reads when nothing is holding it out.</summary>
	public string AllLabel => "All " + Plural;

	/// <summary>The boxes that are ticked, in their table order.</summary>
	public IReadOnlyList<string> Chosen => [.. Options.Where(o => o.IsSelected).Select(o => o.Name)];

	/// <summary>True while no box is ticked, which reads as "All"; setting it clears every box.</summary>
	public bool IsAll
	{
		get => Options.All(o => !o.IsSelected);
		set
		{
			// Setting false does nothing to the boxes. Raising the change anyway makes a bound
			// "All" box fall back to the computed state, so it cannot be unticked while nothing is
			// chosen.
			if (value)
			{
				Clear();
			}

			OnPropertyChanged(nameof(IsAll));
		}
	}

	/// <summary>The chips: the names when there are one or two, the running count when there are more.</summary>
	public string Summary => Chosen switch
	{
		{ Count: 0 } => AllLabel,
		{ Count: 1 } chosen => chosen[0],
		{ Count: 2 } chosen => chosen[0] + ", " + chosen[1],
		var chosen => $"{chosen.Count} {Plural}"
	};

	[RelayCommand]
	private void Done() => IsOpen = false;

	/// <summary>Clears every box, which is also what makes the row read "All".</summary>
	public void Clear()
	{
		foreach (var option in Options)
		{
			option.IsSelected = false;
		}
	}

	/// <summary>Ticks exactly the named boxes and clears the rest.</summary>
	public void Choose(params string[] names)
	{
		foreach (var option in Options)
		{
			// Names not among the options are ignored, and calling it with no names clears every
			// box.
			option.IsSelected = names.Contains(option.Name);
		}
	}

	private void Refresh()
	{
		OnPropertyChanged(nameof(IsAll));
		OnPropertyChanged(nameof(Summary));
		OnPropertyChanged(nameof(Chosen));
	}
}

/// <summary>One named option, with the box that decides whether it is taken.</summary>
public sealed partial class ColumnOption : ObservableObject
{
	public ColumnOption(string name, bool selected)
	{
		// Assigned to the field so building the option raises no change before anything has
		// subscribed.
		_isSelected = selected;
		Name = name;
	}

	public string Name { get; }

	/// <summary>Ticked, the option is taken; unticked it is left out.</summary>
	[ObservableProperty]
	private bool _isSelected;
}

/// <summary>Gathers the printing choices of a register: which columns it keeps, and which companies,
/// categories and product types it takes, and whether it takes the wholesale bills.</summary>
public sealed partial class RegisterOptionsDialog : PageDialog<RegisterChoice>
{
	public RegisterOptionsDialog(InspectorCard card, IReadOnlyList<string> columns,
		RegisterFilterOptions options, RegisterChoice? last, bool asksCompany = true)
	{
		ArgumentNullException.ThrowIfNull(card);
		ArgumentNullException.ThrowIfNull(columns);
		ArgumentNullException.ThrowIfNull(options);

		Card = card;
		AsksCompany = asksCompany;

		var filter = last?.Filter;

		Categories = new PickList("Category", "categories", "tags",
			options.Categories, filter?.Categories);
		Companies = new PickList("Company", "companies", "building-2", options.Companies,
			asksCompany ? filter?.Companies : null);
		ProductTypes = new PickList("Product type", "types", "package", options.ProductTypes,
			filter?.ProductTypes);

		foreach (var list in new[] { Categories, Companies, ProductTypes })
		{
			// Only IsOpen matters here. Closing the others re-enters this handler with IsOpen
			// false, which just raises OpenList again, so only one panel is ever open.
			list.PropertyChanged += (_, e) =>
			{
				if (e.PropertyName != nameof(PickList.IsOpen))
				{
					return;
				}

				if (list.IsOpen)
				{
					foreach (var other in new PickList[] { Categories, Companies, ProductTypes }
						.Where(o => !ReferenceEquals(o, list)))
					{
						other.IsOpen = false;
					}
				}

				OnPropertyChanged(nameof(OpenList));
			};
		}

		OffersWholesale = InspectionReports.OffersWholesale(card.Index);
		// A remembered wholesale choice counts only where this register offers wholesale at all.
		IncludeWholesale = OffersWholesale && last?.IncludeWholesale == true;

		// The last choice stores the hidden columns, not the shown ones. A column that is new
		// since then therefore starts ticked, and a remembered name that is no longer a column is
		// ignored.
		Columns = [.. columns.Select(c => new ColumnOption(c, last?.Hidden.Contains(c) != true))];

		// A blank page is never what anyone meant.
		if (Columns.All(c => !c.IsSelected))
		{
			foreach (var c in Columns)
			{
				c.IsSelected = true;
			}
		}

		// Subscribing after the all-ticked fix-up keeps that bulk change from calling
		// ColumnsChanged while the dialog is still being built.
		foreach (var column in Columns)
		{
			column.PropertyChanged += delegate { ColumnsChanged(); };
		}
	}

	public InspectorCard Card { get; }

	public override string Title => Card.Title;

	public override string Subtitle => "Choose the columns and the products, then print";

	public override string Icon => "sliders-horizontal";

	public override double Width => 600;

	public override string SubmitLabel => "Print";

	/// <summary>A register always prints something, so there is rarely anything to refuse—the one thing
	/// held back is a page with nothing on it.</summary>
	public override bool CanSubmit => Columns.Count == 0 || Columns.Any(c => c.IsSelected);

	/// <summary>The lists the register can be narrowed to.</summary>
	public PickList Categories { get; }

	public PickList Companies { get; }

	public PickList ProductTypes { get; }

	/// <summary>The one panel open just now, so the dialog only paints that one—opening another closes
	/// the rest.</summary>
	public PickList? OpenList => new[] { Categories, Companies, ProductTypes }
		.FirstOrDefault(l => l.IsOpen);

	/// <summary>Whether the register can be narrowed to companies.</summary>
	public bool AsksCompany { get; }

	/// <summary>Whether this register can take in the shop's wholesale bills.</summary>
	public bool OffersWholesale { get; }

	/// <summary>What taking the wholesale bills in amounts to, beside the switch.</summary>
	public string WholesaleHelp =>
		"Wholesale bills are listed with the retail ones, marked \"Wholesale\", and counted in the totals.";

	/// <summary>When true, the wholesale bills are listed with the retail ones.</summary>
	[ObservableProperty]
	private bool _includeWholesale;

	/// <summary>The columns that can be included, with the box deciding each one.</summary>
	public IReadOnlyList<ColumnOption> Columns { get; }

	public bool HasColumns => Columns.Count > 0;

	/// <summary>What the column page says when there are no columns to choose from.</summary>
	public string NoColumns => "Nothing in this register for the period; it prints its empty page.";

	/// <summary>Ticks or clears every column at once; clearing keeps the first column, since the page
	/// needs at least one.</summary>
	public bool AllColumns
	{
		// With no columns this reads false rather than the vacuous true of All.
		get => Columns.Count > 0 && Columns.All(c => c.IsSelected);
		set
		{
			for (var i = 0; i < Columns.Count; i++)
			{
				// Clearing leaves column 0 ticked, so with five columns unticking "All" reads "1
				// of 5 columns" and Print stays enabled.
				Columns[i].IsSelected = value || i == 0;
			}
		}
	}

	/// <summary>The line under the columns: how many will print, or that one must be chosen.</summary>
	public string ColumnStatus
	{
		get
		{
			var selected = Columns.Count(c => c.IsSelected);

			return selected switch
			{
				0 => "Select at least one column",
				var count when count == Columns.Count => "Every column will print",
				var count => $"{count} of {Columns.Count} columns"
			};
		}
	}

	/// <summary>The caption is the error colour while the register has no column ticked.</summary>
	public bool ColumnStatusIsError => Columns.Count > 0 && Columns.All(c => !c.IsSelected);

	/// <summary>What the dialog decided, ready to hand to the inspector and to the register itself.</summary>
	public RegisterChoice Choice => new(
		new RegisterFilter(Categories.Chosen, AsksCompany ? Companies.Chosen : null, ProductTypes.Chosen),
		Columns.Where(c => !c.IsSelected).Select(c => c.Name).ToHashSet(StringComparer.Ordinal),
		OffersWholesale && IncludeWholesale);

	[RelayCommand]
	private void ClearFilters()
	{
		Categories.Clear();
		Companies.Clear();
		ProductTypes.Clear();
	}

	/// <inheritdoc />
	public override void Submit()
	{
		if (CanSubmit)
		{
			Complete(Choice);
		}
	}

	/// <summary>
	/// Every column tick refreshes the three derived column properties and calls Changed, so
	/// CanSubmit is looked at again.
	/// </summary>
	private void ColumnsChanged()
	{
		OnPropertyChanged(nameof(AllColumns));
		OnPropertyChanged(nameof(ColumnStatus));
		OnPropertyChanged(nameof(ColumnStatusIsError));
		Changed();
	}
}
