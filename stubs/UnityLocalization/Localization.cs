// Stand-in for the Unity Localization package (LocalizationSettings, Locale, string tables, LocalizedString,
// LocalizeStringEvent) as the viewer calls it: string tables are dictionaries the host fills with
// AddEntry; a key with no entry gives a null Entry, as in the package.
using System;
using System.Collections.Generic;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public LocaleIdentifier(string code) { Code = code; }
        public string Code { get; }
        public override string ToString() => Code;
    }
    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; set; }
        public string LocaleName { get; set; }
        public static Locale CreateLocale(string code) => new Locale { Identifier = new LocaleIdentifier(code), LocaleName = code, name = code };
        public override string ToString() => LocaleName;
    }
    [Serializable]
    public class LocalizedString
    {
        public LocalizedString() { }
        public LocalizedString(TableReference tableReference, TableEntryReference entryReference) { TableReference = tableReference; TableEntryReference = entryReference; }
        public TableReference TableReference { get; set; }
        public TableEntryReference TableEntryReference { get; set; }
        public bool IsEmpty => string.IsNullOrEmpty(TableReference.TableCollectionName) || string.IsNullOrEmpty(TableEntryReference.Key);
        public object[] Arguments { get; set; }
        public string GetLocalizedString()
        {
            var e = LocalizationSettings.StringDatabase.GetTableEntry(TableReference, TableEntryReference).Entry;
            var s = e?.GetLocalizedString() ?? TableEntryReference.Key;
            return Arguments != null && s != null ? string.Format(s, Arguments) : s;
        }
        public string GetLocalizedString(params object[] arguments) { Arguments = arguments; return GetLocalizedString(); }
        public event Action<string> StringChanged;
        public void RefreshString() => StringChanged?.Invoke(GetLocalizedString());
    }
}

namespace UnityEngine.Localization.Tables
{
    public struct TableReference
    {
        public string TableCollectionName { get; set; }
        public static implicit operator TableReference(string name) => new TableReference { TableCollectionName = name };
        public override string ToString() => TableCollectionName;
    }
    public struct TableEntryReference
    {
        public string Key { get; set; }
        public long KeyId { get; set; }
        public static implicit operator TableEntryReference(string key) => new TableEntryReference { Key = key };
        public static implicit operator TableEntryReference(long id) => new TableEntryReference { KeyId = id };
        public override string ToString() => Key;
    }
    public class StringTableEntry
    {
        public StringTableEntry(string key, string value) { Key = key; Value = value; }
        public string Key { get; }
        public string Value { get; set; }
        public string LocalizedValue => Value;
        public string GetLocalizedString() => Value;
        public string GetLocalizedString(params object[] args) => args == null || args.Length == 0 ? Value : string.Format(Value, args);
    }
    public class StringTable : ScriptableObject
    {
        readonly Dictionary<string, StringTableEntry> entries = new Dictionary<string, StringTableEntry>();
        public string TableCollectionName { get; set; }
        public LocaleIdentifier LocaleIdentifier { get; set; }
        public StringTableEntry AddEntry(string key, string localized) { var e = new StringTableEntry(key, localized); entries[key] = e; return e; }
        public StringTableEntry GetEntry(string key) => key != null && entries.TryGetValue(key, out var e) ? e : null;
        public int Count => entries.Count;
    }
}

namespace UnityEngine.Localization.Settings
{
    public struct AsyncOperationHandle
    {
        public bool IsDone => true;
        public object WaitForCompletion() => null;
    }
    public struct AsyncOperationHandle<T>
    {
        internal T m_Result;
        public bool IsDone => true;
        public T Result => m_Result;
        public T WaitForCompletion() => m_Result;
    }
    public class LocalesProvider
    {
        public List<Locale> Locales { get; } = new List<Locale>();
        public Locale GetLocale(LocaleIdentifier id) => Locales.Find(l => l.Identifier.Code == id.Code);
        public Locale GetLocale(string code) => Locales.Find(l => l.Identifier.Code == code);
        public void AddLocale(Locale locale) { if (!Locales.Contains(locale)) Locales.Add(locale); }
    }
    public class LocalizedStringDatabase
    {
        public struct TableEntryResult
        {
            public TableEntryResult(StringTableEntry entry, StringTable table) { Entry = entry; Table = table; }
            public StringTableEntry Entry { get; }
            public StringTable Table { get; }
        }
        readonly Dictionary<(string table, string locale), StringTable> tables = new Dictionary<(string, string), StringTable>();
        /// <summary>The table of a collection for a locale, created empty on first use.</summary>
        public StringTable GetTable(TableReference tableReference, Locale locale = null)
        {
            var code = (locale ?? LocalizationSettings.SelectedLocale)?.Identifier.Code ?? "";
            if (!tables.TryGetValue((tableReference.TableCollectionName ?? "", code), out var t))
                tables[(tableReference.TableCollectionName ?? "", code)] = t = new StringTable { TableCollectionName = tableReference.TableCollectionName, LocaleIdentifier = new LocaleIdentifier(code) };
            return t;
        }
        public TableEntryResult GetTableEntry(TableReference tableReference, TableEntryReference tableEntryReference, Locale locale = null)
        {
            var t = GetTable(tableReference, locale);
            return new TableEntryResult(t.GetEntry(tableEntryReference.Key), t);
        }
        public string GetLocalizedString(TableReference tableReference, TableEntryReference tableEntryReference) => GetTableEntry(tableReference, tableEntryReference).Entry?.GetLocalizedString() ?? tableEntryReference.Key;
    }
    public class LocalizationSettings : ScriptableObject
    {
        static LocalizationSettings s_Instance;
        public static LocalizationSettings Instance => s_Instance ?? (s_Instance = CreateInstance<LocalizationSettings>());
        public static bool InitializeSynchronously { get; set; }
        public static LocalesProvider AvailableLocales { get; } = new LocalesProvider();
        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();
        static Locale s_Selected;
        public static Locale SelectedLocale { get => s_Selected; set { if (s_Selected == value) return; s_Selected = value; SelectedLocaleChanged?.Invoke(value); } }
        public static event Action<Locale> SelectedLocaleChanged;
        public static AsyncOperationHandle InitializationOperation => default;
        public AsyncOperationHandle GetInitializationOperation() => default;
        public static AsyncOperationHandle<Locale> SelectedLocaleAsync => new AsyncOperationHandle<Locale> { m_Result = SelectedLocale };
    }
}

namespace UnityEngine.Localization.Components
{
    public class LocalizeStringEvent : MonoBehaviour
    {
        public LocalizedString StringReference { get; set; } = new LocalizedString();
        public Events.UnityEvent<string> OnUpdateString { get; set; } = new Events.UnityEvent<string>();
        public void RefreshString() => OnUpdateString.Invoke(StringReference.GetLocalizedString());
        public void SetEntry(string entryName) { StringReference.TableEntryReference = entryName; RefreshString(); }
        public void SetTable(string tableName) { StringReference.TableReference = tableName; RefreshString(); }
    }
}
