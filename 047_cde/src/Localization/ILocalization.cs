using System;
using System.Globalization;

namespace Localization
{
    /// <summary> Looks up interface texts by key in the current language. </summary>
    public interface ILocalization
    {
        CultureInfo CurrentCulture { get; }
        event Action OnLanguageWasChanged;
        string Localize(string techToken);
        bool CanLocalize(string techToken);
    }
}
