namespace ZaldaDex.Expenses.Data;

/// <summary>
/// Why a split typed in the expense form cannot be saved, or null when it can. A <c>record class</c> rather
/// than an enum or a flag on each field: <see cref="AmountSum"/> and <see cref="PercentSum"/> carry the sum.
/// </summary>
public abstract record SplitProblem
{
	/// <summary>Nobody to split between.</summary>
	public sealed record NoOne : SplitProblem;

	/// <summary>One of the shares is not a number, so the tally means nothing yet.</summary>
	public sealed record Missing : SplitProblem;

	/// <summary>The exact amounts add up to something other than the total.</summary>
	public sealed record AmountSum(double Sum) : SplitProblem;

	/// <summary>The percentages add up to something other than 100.</summary>
	public sealed record PercentSum(double Sum) : SplitProblem;
}
