/*
 * Builds evented property operators: one-way maps, two-way maps with forward and backward
 * conversions, linear range and normalization maps, and combinations of two sources. Each method
 * only constructs a MapPropertyOperator, TwoWayMapPropertyOperator or CombinePropertyOperator
 * around its source, so update behaviour belongs to those types. Overloads come in pairs or fours
 * so that either an evented property or its operator counterpart can serve as a source.
 */
using System;
using aux.Extensions;
using aux;

public static class EventedPropertyExtensions
{
    /// <summary>
    /// The extension takes the mapper before the default, but the constructor expects the default
    /// second. Keep that order when editing. defaultValue is default(TResult) unless one is given.
    /// </summary>
    public static MapPropertyOperator<TSource, TResult> Map<TSource, TResult>(
        this IGetEventedPropertyOperator<TSource> source,
        Func<TSource, TResult> mapper,
        TResult defaultValue = default)
    {
        return new MapPropertyOperator<TSource, TResult>(source, defaultValue, mapper);
    }

    public static MapPropertyOperator<TSource, TResult> Map<TSource, TResult>(
        this IGetEventedProperty<TSource> source,
        Func<TSource, TResult> mapper,
        TResult defaultValue = default)
    {
        return new MapPropertyOperator<TSource, TResult>(source, defaultValue, mapper);
    }
    
    public static MapPropertyOperator<TSource, TResult> Map<TSource, TResult>(
        this IGetEventedProperty<TSource> source,
        IEventedPropertyValueMapper<TSource, TResult> mapper,
        TResult defaultValue = default)
    {
        // The mapper's ConvertValue is bound as a delegate at this call, so the mapper instance is
        // captured now and a null mapper throws here.
        return new MapPropertyOperator<TSource, TResult>(source, defaultValue, mapper.ConvertValue);
    }

    /// <summary>
    /// Maps linearly from inMin..inMax to outMin..outMax and back, without clamping. With input
    /// 0..1 and output 0..100, 0.25 becomes 25, 25 becomes 0.25, and 2 becomes 200. Equal bounds on
    /// either side make one direction divide by zero.
    /// </summary>
    public static TwoWayMapPropertyOperator<float, float> MapToRange(this IEventedPropertyOperator<float> source,
        float inMin, float inMax, float outMin, float outMax)
    {
        // The backward lambda ignores its second argument and derives the source only from the new
        // result.
        return source.MapTwoWay(
            x => (x - inMin) / (inMax - inMin) * (outMax - outMin) + outMin,
            (x, _) => (x - outMin) / (outMax - outMin) * (inMax - inMin) + inMin);
    }

    /// <summary>
    /// Same mapping as the operator overload above, for a plain evented property source.
    /// </summary>
    public static TwoWayMapPropertyOperator<float, float> MapToRange(this IEventedProperty<float> source,
        float inMin, float inMax, float outMin, float outMax)
    {
        return source.MapTwoWay(
            x => (x - inMin) / (inMax - inMin) * (outMax - outMin) + outMin,
            (x, _) => (x - outMin) / (outMax - outMin) * (inMax - inMin) + inMin);
    }
    
    /// <summary>
    /// Maps min..max onto 0..1 and back: with min 10 and max 20, 15 becomes 0.5 and 0.5 becomes 15.
    /// Values outside the range land outside 0..1. Setting min equal to max makes the forward map
    /// divide by zero.
    /// </summary>
    public static TwoWayMapPropertyOperator<float, float> Normalize(this IEventedPropertyOperator<float> source,
        float min, float max)
    {
        var diff = max - min;
        return source.MapTwoWay(
            val => (val - min) / diff,
            (val, _) => val * diff + min);
    }

    public static TwoWayMapPropertyOperator<float, float> Normalize(this IEventedProperty<float> source,
        float min, float max)
    {
        var diff = max - min;
        return source.MapTwoWay(
            val => (val - min) / diff,
            (val, _) => val * diff + min);
    }
    
    /// <summary>
    /// getValue turns a source value into a result. setValue receives a result and a TSource and
    /// returns the TSource for the backward direction.
    /// </summary>
    public static TwoWayMapPropertyOperator<TSource, TResult> MapTwoWay<TSource, TResult>(
        this IEventedPropertyOperator<TSource> source, 
        Func<TSource, TResult> getValue,
        Func<TResult, TSource, TSource> setValue)
    {
        return new TwoWayMapPropertyOperator<TSource, TResult>(source, getValue, setValue);
    }

    public static TwoWayMapPropertyOperator<TSource, TResult> MapTwoWay<TSource, TResult>(
        this IEventedProperty<TSource> source, 
        Func<TSource, TResult> getValue,
        Func<TResult, TSource, TSource> setValue)
    {
        return new TwoWayMapPropertyOperator<TSource, TResult>(source, getValue, setValue);
    }
    
    /// <summary>
    /// The mapper's ConvertToResult and ConvertToSource are bound as the two directions at this
    /// call, so a null mapper throws here.
    /// </summary>
    public static TwoWayMapPropertyOperator<TSource, TResult> MapTwoWay<TSource, TResult>(
        this IEventedProperty<TSource> source,
        ITwoWaysEventedPropertyValueMapper<TSource, TResult> mapper)
    {
        return new TwoWayMapPropertyOperator<TSource, TResult>(source, mapper.ConvertToResult, mapper.ConvertToSource);
    }

    /// <summary>
    /// Together the four Combine overloads cover every pairing of operator and property for the two
    /// sources. All of them build the same operator, and combine produces the result from a TFirst
    /// and a TSecond.
    /// </summary>
    public static CombinePropertyOperator<TFirst, TSecond, TResult> Combine<TFirst, TSecond, TResult>(
        this IGetEventedPropertyOperator<TFirst> first, 
        IGetEventedPropertyOperator<TSecond> second,
        Func<TFirst, TSecond, TResult> combine) =>
        new CombinePropertyOperator<TFirst, TSecond, TResult>(first, second, combine);

    public static CombinePropertyOperator<TFirst, TSecond, TResult> Combine<TFirst, TSecond, TResult>(
        this IGetEventedPropertyOperator<TFirst> first, 
        IGetEventedProperty<TSecond> second,
        Func<TFirst, TSecond, TResult> combine) =>
        new CombinePropertyOperator<TFirst, TSecond, TResult>(first, second, combine);
    
    public static CombinePropertyOperator<TFirst, TSecond, TResult> Combine<TFirst, TSecond, TResult>(
        this IGetEventedProperty<TFirst> first, 
        IGetEventedPropertyOperator<TSecond> second,
        Func<TFirst, TSecond, TResult> combine) =>
        new CombinePropertyOperator<TFirst, TSecond, TResult>(first, second, combine);

    public static CombinePropertyOperator<TFirst, TSecond, TResult> Combine<TFirst, TSecond, TResult>(
        this IGetEventedProperty<TFirst> first, 
        IGetEventedProperty<TSecond> second,
        Func<TFirst, TSecond, TResult> combine) =>
        new CombinePropertyOperator<TFirst, TSecond, TResult>(first, second, combine);

    /// <summary>
    /// The result is always the first source's value. The second source's value reaches the
    /// combiner only to be discarded.
    /// </summary>
    public static CombinePropertyOperator<TFirst, TSecond, TFirst> CombineWithFirst<TFirst, TSecond>(
        this IGetEventedPropertyOperator<TFirst> first,
        IGetEventedPropertyOperator<TSecond> second
    ) => Combine(first, second, (fVal, _) => fVal);

    public static CombinePropertyOperator<TFirst, TSecond, TFirst> CombineWithFirst<TFirst, TSecond>(
        this IGetEventedPropertyOperator<TFirst> first,
        IGetEventedProperty<TSecond> second
    ) => Combine(first, second, (fVal, _) => fVal);
    
    public static CombinePropertyOperator<TFirst, TSecond, TFirst> CombineWithFirst<TFirst, TSecond>(
        this IGetEventedProperty<TFirst> first,
        IGetEventedPropertyOperator<TSecond> second
    ) => Combine(first, second, (fVal, _) => fVal);

    public static CombinePropertyOperator<TFirst, TSecond, TFirst> CombineWithFirst<TFirst, TSecond>(
        this IGetEventedProperty<TFirst> first,
        IGetEventedProperty<TSecond> second
    ) => Combine(first, second, (fVal, _) => fVal);
}
