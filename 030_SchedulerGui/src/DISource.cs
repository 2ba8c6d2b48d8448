/*
 * XAML markup extension that resolves the object for its Type through the static Resolver, and
 * yields null if either one is unset.
 */
using System;
using System.Windows.Markup;

namespace Scheduler.Gui;

public class DISource : MarkupExtension
{
    public static Func<Type, object>? Resolver { get; set; }
    public Type Type { get; set; } = null!;

    public override object? ProvideValue(IServiceProvider serviceProvider)
    {
        if (Type == null)
            return null;
        return Resolver?.Invoke(Type);
    }
}
