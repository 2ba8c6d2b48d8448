/*
 * Keeps the app's selected language in step with the user settings and reads strings from one
 * Unity Localization string table. The constructor subscribes to the settings' language value and
 * applies it at once. Each change goes through the private CurrentLanguageId setter, which waits
 * for Unity Localization to initialize, selects the matching locale, rebuilds CurrentCulture and
 * then raises OnLanguageWasChanged. Localize and CanLocalize look up entries for the locale that
 * is selected at the time of the call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvirel;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace Localization
{
    using Language = Evvirel.Language;

    public sealed class LocalizationImpl : ILocalization
    {
        public static LocalizationImpl Initialize()
        {
            return Instance;
        }
        public static LocalizationImpl Instance => aux.LSingleton<LocalizationImpl>.Instance;

        public string GetLanguageName(LanguageId language)
        {
            return _languages[language].DisplayName;
        }
        
        public CultureInfo CurrentCulture { get; private set; } = CultureInfo.InvariantCulture;

        private readonly IReadOnlyDictionary<LanguageId, Language> _languages = Languages.ViewerLocalized;

        private LanguageId _currentLanguageId;

        public LocalizationImpl()
        {
            // Settings may be absent; then nothing is subscribed and the language stays at its
            // default with the invariant culture.
            var settings = SettingsServiceBase.Instance?.CurrentSettings;
            if (settings != null)
            {
                settings.CurrentLanguage.OnChanged += SystemLanguageWasChangedHandler;
                // Applies the current setting immediately instead of waiting for a change event.
                SystemLanguageWasChangedHandler((LanguageId)settings.CurrentLanguage);
            }
        }

        private void SystemLanguageWasChangedHandler(LanguageId language)
        {
            CurrentLanguageId = language;
        }
      
        private void WaitForInitialization()
        {
            // Forces synchronous initialization so the locale list used below is filled before a
            // locale is picked.
            LocalizationSettings.InitializeSynchronously = true;
            LocalizationSettings.Instance.GetInitializationOperation().WaitForCompletion();
        }

        public LanguageId CurrentLanguageId
        {
            get => _currentLanguageId;
            private set
            {
                // Setting the same language again does nothing: the locale is not reselected and
                // no event is raised.
                if(_currentLanguageId == value) return;
                
                _currentLanguageId = value;
                WaitForInitialization();
                // If the id is not in _languages, the predicate fails for every locale, so
                // SelectedLocale becomes null.
                LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales.FirstOrDefault(item =>
                    _languages.ContainsKey(_currentLanguageId) &&
                    item.Identifier.Code == _languages[_currentLanguageId].ViewerLocale);
                
                if (_languages.ContainsKey(_currentLanguageId))
                {
                    try
                    {
                        CurrentCulture = new CultureInfo(_languages[_currentLanguageId].CultureId);
                    }
                    catch (Exception e)
                    {
                        // An invalid CultureId is logged and falls back to the invariant culture
                        // instead of aborting the language switch.
                        Debug.LogException(e);
                        CurrentCulture = CultureInfo.InvariantCulture;
                    }
                }
                else
                {
                    CurrentCulture = CultureInfo.InvariantCulture;
                }
                
                // Raised last, so listeners see both the new locale and the new culture.
                OnLanguageWasChanged?.Invoke();
            }
        }
        
        public event Action OnLanguageWasChanged;
        
        public const string LocalizationTableName = "EvvirelLocalizationTable";

        public string Localize(string techToken)
        {
           return Localize(techToken, string.Empty);
        }

        public string Localize(string techToken, string elementId)
        {
            // Null or empty tokens are returned unchanged without touching the table.
            if (string.IsNullOrEmpty(techToken))
                return techToken;
            var stringTable = LocalizationSettings.StringDatabase.GetTableEntry(LocalizationTableName, techToken);
          // A missing entry returns the token itself, so an unknown key such as "foo" is displayed
          // as "foo".
          return stringTable.Entry?.GetLocalizedString() ?? techToken;
        }

        public bool CanLocalize(string techToken)
        {
            if (string.IsNullOrEmpty(techToken))
                return false;
            
            var stringTable = LocalizationSettings.StringDatabase.GetTableEntry(LocalizationTableName, techToken);
            // True only when the table has an entry for the token; the entry's text is not
            // checked.
            return stringTable.Entry != null;
        }
    }
}
