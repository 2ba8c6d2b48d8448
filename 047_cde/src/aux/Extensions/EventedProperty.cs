/*
 * One-way and two-way value mappers; converting back also receives the current source value.
 */
namespace aux.Extensions;

public interface IEventedPropertyValueMapper<TSource, TResult>
{
    TResult ConvertValue(TSource source);
}

public interface ITwoWaysEventedPropertyValueMapper<TSource, TResult>
{
    TResult ConvertToResult(TSource source);
    TSource ConvertToSource(TResult value, TSource source);
}
