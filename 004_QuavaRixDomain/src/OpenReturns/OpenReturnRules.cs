using QuavaRix.Core;

namespace QuavaRix.Domain.OpenReturns;

/// <summary>The checks behind the goods returns screen — the same "refuse, don't write" family as sales and purchases.</summary>
public static class OpenReturnRules
{
	public const string NoLines = "Add at least one product that came back.";

	/// <summary>The reason is required (a no-bill return can't be audited without one).</summary>
	public const string ReasonRequired = "Write why the goods came back without a bill (it is printed and kept in the audit).";

	public const string WalkInCashOnly = "A walk-in has no khata: the refund is cash handed back.";
	public const string ShopRequired = "Pick the shop the goods came back from.";
	public const string ModeInvalid = "Choose the khata or cash.";
	public const string NumberPrefix = "SRN";
	public const string CancelConfirmNote = "The stock it put back comes out again, and the khata credit or the cash refund is reversed.";

	/// <summary>Why this retail return can't be saved, or null when nothing blocks it. A walk-in (no customer) is cash only.</summary>
	public static string? Refusal(OpenReturnDraft draft)
	{
		return Refusal(draft, OpenReturnBook.Retail);
	}

	/// <summary>Refusal against one book's party world — a book that allows no walk-in needs a party picked.</summary>
	public static string? Refusal(OpenReturnDraft draft, OpenReturnBook book)
	{
		ArgumentNullException.ThrowIfNull(draft);
		ArgumentNullException.ThrowIfNull(book);
		// A book without walk-ins asks for the party before anything else, so that message shows
		// ahead of line errors.
		if (!book.AllowsWalkIn && draft.CustomerId is null) return ShopRequired;
		if (draft.Lines.Count == 0) return NoLines;
		foreach (OpenReturnLineDraft line in draft.Lines)
		{
			// A blank product name falls back to "A line", so the message is never left without a
			// subject.
			string name = (line.ProductName is not null && line.ProductName.Length > 0) ? line.ProductName : "A line";
			// Quantity must be above zero, but a rate of exactly zero is allowed, which records a
			// return with no refund.
			if (line.Quantity <= 0m) return name + ": enter a quantity above zero.";
			if (line.Rate < 0m) return name + ": a rate cannot be below zero.";
		}
		// Mode is matched exactly and case-sensitively; anything other than Khata or Cash is
		// refused.
		if (draft.Mode is not ("Khata" or "Cash")) return ModeInvalid;
		// A walk-in has no balance to credit, so khata mode requires a party.
		if (draft.CustomerId is null && draft.Mode != "Cash") return WalkInCashOnly;
		// A reason of only spaces counts as missing, which matches the trim done at save.
		return string.IsNullOrWhiteSpace(draft.Reason) ? ReasonRequired : null;
	}

	public static void Check(OpenReturnDraft draft)
	{
		Check(draft, OpenReturnBook.Retail);
	}

	public static void Check(OpenReturnDraft draft, OpenReturnBook book)
	{
		// A validation refusal: the app shows the screen's own message, not the generic crash.
		if (Refusal(draft, book) is { } refusal)
		{
			// The refusal code is the same for every rule; the message tells the user which rule
			// failed.
			throw new DomainException("open_return_refused", refusal);
		}
	}

	/// <summary>The natural default — khata for a picked customer, cash for a walk-in.</summary>
	public static string DefaultMode(long? customerId) => customerId is not null ? "Khata" : "Cash";

	/// <summary>DefaultMode in the book's own party world — a book that allows no walk-in always defaults to the khata.</summary>
	public static string DefaultMode(long? partyId, OpenReturnBook book)
	{
		ArgumentNullException.ThrowIfNull(book);
		// With walk-ins barred a party is always present, so the khata is the default.
		return book.AllowsWalkIn ? DefaultMode(partyId) : "Khata";
	}
}
