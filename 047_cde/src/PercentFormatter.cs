/*
 * A custom formatter that appends a percent sign to non-empty string arguments, so "45" becomes
 * "45%". Other formattable values use their own format, and anything else uses ToString. GetFormat
 * returns this object only for ICustomFormatter.
 */
using System;

public class PercentFormatter : IFormatProvider, ICustomFormatter
{
    public string Format(string format, object arg, IFormatProvider formatProvider)
    {
        if(arg is string) { 
            var argStr = arg as string;
            if(!string.IsNullOrEmpty(argStr)) {
                return $"{argStr}%";
            }
            return argStr;
        } else if(arg is IFormattable) {
            return ((IFormattable)arg).ToString(format, formatProvider);
        } else {
            return arg.ToString();
        }
    }

    public object GetFormat(Type formatType)
    {
        if (formatType == typeof(ICustomFormatter)) {
            return this;
        }

        return null;
    }
}
