// Stand-in for NHunspell's SpellEngine, SpellFactory and LanguageConfig (the viewer's spell checker
// engine: one Hunspell dictionary per language code, plus the user's own words), backed by
// WeCantSpell.Hunspell. Only the members the viewer calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WeCantSpell.Hunspell;

namespace NHunspell
{
    public class LanguageConfig
    {
        public string LanguageCode { get; set; }
        public string HunspellDictFile { get; set; }
        public string HunspellAffFile { get; set; }
    }

    /// <summary>
    /// The languages by code. The user dictionary (a Hunspell .dic: a count line, then one word a
    /// line) is added to every language, those added before and after it is set.
    /// </summary>
    public class SpellEngine : IDisposable
    {
        private readonly Dictionary<string, SpellFactory> languages = new Dictionary<string, SpellFactory>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> userWords = new List<string>();
        private string userDictionaryPath;

        public string UserDictionaryPath
        {
            get => userDictionaryPath;
            set
            {
                userDictionaryPath = value;
                userWords.Clear();
                userWords.AddRange(ReadDicWords(value));
                foreach (var factory in languages.Values)
                    factory.AddWords(userWords);
            }
        }

        /// <summary>The language's speller, or null when no dictionary has that code.</summary>
        public SpellFactory this[string languageCode] =>
            languageCode != null && languages.TryGetValue(languageCode, out var factory) ? factory : null;

        public void AddLanguage(LanguageConfig config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));
            var factory = new SpellFactory(WordList.CreateFromFiles(config.HunspellDictFile, config.HunspellAffFile));
            factory.AddWords(userWords);
            languages[config.LanguageCode] = factory;
        }

        public void RemoveWords(IEnumerable<string> words)
        {
            var list = words.ToList();
            foreach (var factory in languages.Values)
                foreach (var word in list)
                    factory.Remove(word);
        }

        public void Dispose()
        {
            languages.Clear();
        }

        private static IEnumerable<string> ReadDicWords(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return Enumerable.Empty<string>();
            // The first line of a .dic is the count; a word may carry flags after a slash.
            return File.ReadAllLines(path).Skip(1)
                .Select(l => l.Split('/')[0].Trim())
                .Where(w => w.Length > 0)
                .ToList();
        }
    }

    /// <summary>
    /// One language: the dictionary's answer, overridden by the words added or removed at run time.
    /// </summary>
    public class SpellFactory
    {
        private readonly WordList wordList;
        private readonly HashSet<string> added = new HashSet<string>();
        private readonly HashSet<string> removed = new HashSet<string>();

        public SpellFactory(WordList wordList)
        {
            this.wordList = wordList;
        }

        public bool Spell(string word)
        {
            if (removed.Contains(word))
                return false;
            return added.Contains(word) || wordList.Check(word);
        }

        public List<string> Suggest(string word)
        {
            return wordList.Suggest(word).Where(s => !removed.Contains(s)).ToList();
        }

        public bool Add(string word)
        {
            removed.Remove(word);
            return added.Add(word);
        }

        public bool Remove(string word)
        {
            added.Remove(word);
            return removed.Add(word);
        }

        internal void AddWords(IEnumerable<string> words)
        {
            foreach (var word in words)
                Add(word);
        }
    }
}
