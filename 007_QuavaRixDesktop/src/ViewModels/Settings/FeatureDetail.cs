using QuavaRix.Domain.Settings;

namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>
/// One module as the screen reads it, the <see cref="ModuleExplainer"/> in the shape the card binds: the
/// steps are numbered here.
/// </summary>
public sealed record FeatureDetail(string What, IReadOnlyList<string> How, string Where, string? Gotcha, string OffMeans)
{
	/// <summary>The steps, numbered and with the last one marked.</summary>
	public IReadOnlyList<FeatureStep> Steps => How.Select((text, i) => new FeatureStep(i + 1, text, i == How.Count - 1)).ToList();

	/// <summary>
	/// Null means no gotcha; an empty string still counts as one.
	/// </summary>
	public bool HasGotcha => Gotcha is not null;

	public static FeatureDetail Of(ModuleExplainer explainer)
	{
		ArgumentNullException.ThrowIfNull(explainer);
		return new FeatureDetail(explainer.What, explainer.How, explainer.Where, explainer.Gotcha, explainer.OffMeans);
	}
}

/// <summary>One numbered step of a module's How.</summary>
public sealed record FeatureStep(int Number, string Text, bool IsLast);
