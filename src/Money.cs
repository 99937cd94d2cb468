using System.Collections.Generic;
using System.Linq;

namespace Melteria.Ris;

public enum Currency
{
    Egp
}

/// <summary>
/// An amount in a currency. Sums and differences keep the currency of the left operand.
/// </summary>
public record Money(decimal Amount, Currency Currency)
{
    public static Money Zero(Currency currency = Currency.Egp) => new(0, currency);

    public static Money operator +(Money left, Money right) => new(left.Amount + right.Amount, left.Currency);

    public static Money operator -(Money left, Money right) => new(left.Amount - right.Amount, left.Currency);

    public static Money operator *(Money money, decimal factor) => new(money.Amount * factor, money.Currency);
}

public static class MoneyEnumerableExtensions
{
    public static Money Sum<T>(this IEnumerable<T> source, Func<T, Money> selector) =>
        source.Select(selector).Aggregate(Money.Zero(), (total, money) => total + money);
}
