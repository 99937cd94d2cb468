namespace Melteria.Ris;

/// <summary>
/// An amount taken off a price. The factories return the base type so that callers can choose
/// between the kinds in one expression.
/// </summary>
public abstract class Discount
{
    public abstract Money Value { get; }
    public string Comment { get; protected init; } = string.Empty;
}

public sealed class EmptyDiscount : Discount
{
    public static readonly Discount Zero = new EmptyDiscount();

    private EmptyDiscount()
    {
    }

    public override Money Value => Money.Zero();
}

public sealed class ValueDiscount : Discount
{
    private readonly Money _value;

    private ValueDiscount(Money value, string comment)
    {
        _value = value;
        Comment = comment;
    }

    public override Money Value => _value;

    public static Discount Create(decimal value, Currency currency, string comment) => new ValueDiscount(new Money(value, currency), comment);
}

/// <summary>
/// A percentage of a reference amount: 10% of 900 is worth 90.
/// </summary>
public sealed class PercentageDiscount : Discount
{
    public decimal Percentage { get; }
    public Money ReferenceAmount { get; }

    private PercentageDiscount(decimal percentage, Money referenceAmount, string comment)
    {
        Percentage = percentage;
        ReferenceAmount = referenceAmount;
        Comment = comment;
    }

    public override Money Value => ReferenceAmount * (Percentage / 100);

    public static Discount Create(decimal percentage, Money referenceAmount, string comment) => new PercentageDiscount(percentage, referenceAmount, comment);
}
