/*
 * Holds one property's name with its actual and default values.
 */
namespace Scheduler.Library.Extensions;
public record ConfigFileChange(string PropertyName, object? ActualValue, object? DefaultValue);
