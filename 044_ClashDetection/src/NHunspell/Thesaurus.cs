/*
 * Holds the results of a thesaurus lookup. A ThesResult carries a list of ThesMeaning entries,
 * each pairing a description with its synonym list, plus a flag exposed as IsGenerated. Both
 * classes keep the lists they are given rather than copying them, so callers share the same list
 * objects.
 */
using System.Collections.Generic;

namespace NHunspell
{
    public class ThesMeaning
    {
        private readonly string description;
        private readonly List<string> synonyms;

        public ThesMeaning(string description, List<string> synonyms)
        {
            this.description = description;
            this.synonyms = synonyms;
        }

        public string Description
        {
            get { return description; }
        }

        public List<string> Synonyms
        {
            get { return synonyms; }
        }
    }

    public class ThesResult
    {
        private readonly List<ThesMeaning> meanings;
        private readonly bool generatedByStem;

        public ThesResult(List<ThesMeaning> meanings, bool generatedByStem)
        {
            this.meanings = meanings;
            this.generatedByStem = generatedByStem;
        }

        /// <summary>
        /// Returns the value passed to the constructor as generatedByStem.
        /// </summary>
        public bool IsGenerated
        {
            get { return generatedByStem; }
        }

        public List<ThesMeaning> Meanings
        {
            get { return meanings; }
        }
    }
}
