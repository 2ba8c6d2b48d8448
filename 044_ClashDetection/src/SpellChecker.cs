/*
 * Spell-checks input field text with Hunspell dictionaries chosen by the current language code,
 * and turns misspelled spans into red rich-text highlighting. The constructor reads a config file
 * listing dictionary files per language, then loads a user word list and an exclusion list from
 * the cache folder; Dispose writes both lists back. Each frame, DetermineIncorrectedWords compares
 * the field's text and caret with a cached copy to decide whether to rerun Validate.
 * HighlightIncorrectWords wraps the resulting ranges in color tags, and HighlightedText2PlaneText
 * and CursorCorrector convert positions between plain and tagged text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using aux;
using input2;
using NHunspell;
using UnityEngine;
using UnityEngine.UI;

public sealed class SpellChecker : IDisposable
{
    private SpellEngine engine = new SpellEngine();

    private const string spellCheckerConfigFileName = "spell.checker.config";
    private const string userDictionaryName = "custom.dic";
    private const string excludeWordsName = "exclude.dic";
    /// <summary>
    /// Seconds without a text or caret change, after which the word under the caret is checked too.
    /// </summary>
    private const float textChangingInterval = 1.0f;
    /// <summary>
    /// The start tag is 17 characters and the end tag 8, so each highlighted word adds 25
    /// characters; CursorCorrector relies on these lengths.
    /// </summary>
    private const string startHightligtingTag = "<color=#ff0000ff>";
    private const string endHightligtingTag = "</color>";

    /// <summary>
    /// Returned by ShowContextMenu to tint the chosen word: the first colour for misspelled words,
    /// the second for correctly spelled ones.
    /// </summary>
    private Color incorrectWordColor = new Color(0.96078431372549f, 0.831372549019608f, 0.831372549019608f);
    private Color correctWordColor = new Color(1.0f, 0.929411764705882f, 0.670588235294118f);

    /// <summary>
    /// Orders ranges by start only, so ranges that share a start compare equal.
    /// </summary>
    private class RangeIntComparer : IComparer<RangeInt>
    {
        public static RangeIntComparer Instance => LSingleton<RangeIntComparer>.Instance;

        public int Compare(RangeInt x, RangeInt y)
        {
            if (x.start < y.start)
            {
                return -1;
            }

            if ( x.start > y.start)
            {
                return 1;
            }
            return 0;
        }
    }

    /// <summary>
    /// A word is a run of letters, digits, underscores, apostrophes or backticks, so a contraction
    /// such as don't stays one match.
    /// </summary>
    public static Regex WordsRegex = new Regex(@"(?<word>(\w|'|`)+)", RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.Singleline);
    public static Regex RichTextTagsRegex = new Regex(@"(?<tag><(color=#[0-9A-Fa-f]{8}|/color|b|/b|i|/i)>)", RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.Singleline);

    public static SpellChecker Instance => LSingleton<SpellChecker>.Instance;

    public static SpellFactory Initialize()
    {
        return Instance?.SpellFactory;
    }

    /// <summary>
    /// The dictionary is looked up on every access, so a language switch takes effect at once. The
    /// result is null when no dictionary is loaded for the code, and IsCurrentLanguageSupported
    /// relies on that.
    /// </summary>
    public SpellFactory SpellFactory
    {
        get
        {
            var currentLanguageCode = TypeHelper.SpellCheckerLanguageCode;
            return engine[currentLanguageCode];
        }
    }

    public bool IsCurrentLanguageSupported => SpellFactory != null;

    ICollection<string> userWords = new HashSet<string>();

    ICollection<string> excludeWords = new HashSet<string>();

    /// <summary>
    /// Common dictionaries are registered first, because LoadUserDictionary then applies the
    /// exclusion list to the engine.
    /// </summary>
    public SpellChecker()
    {
        LoadCommonDictionaries();
        var userDictionaryPath = Path.Combine(AppEntryPointBase.Instance.CachePath, userDictionaryName);
        engine.UserDictionaryPath = userDictionaryPath;
        LoadUserDictionary();
    }

    private void LoadCommonDictionaries()
    {
        var configPath = Path.Combine(AppEntryPointBase.StreamingAssetsPath, spellCheckerConfigFileName);
        var languageConfigs = LoadLanguages(configPath);
        if (languageConfigs == null || languageConfigs.Count == 0)
        {
            return;
        }

        foreach (var languageConfig in languageConfigs)
        {
            engine.AddLanguage(languageConfig);
        }
    }

    /// <summary>
    /// Expects a root holding a path element with the dictionary folder, and a languages element
    /// whose children carry code, dic and aff attributes. Any read or parse error is logged and
    /// yields null, so no language is registered.
    /// </summary>
    private ICollection<LanguageConfig> LoadLanguages(string configPath)
    {
        try
        {
            using (FileStream fs = File.Open(configPath, FileMode.Open, FileAccess.Read))
            {
                var settings = new XmlReaderSettings
                {
                    IgnoreWhitespace = true,
                    IgnoreComments = true
                };
                using (XmlReader reader = XmlReader.Create(fs, settings))
                {
                    var root = new XmlDocument();
                    root.Load(reader);
                    XmlElement rootElement = root.DocumentElement;
                    string path = GetPath(rootElement);
                    if (string.IsNullOrEmpty(path))
                    {
                        return null;
                    }

                    // The folder text goes through ReplacePathes before it is combined with each
                    // file name.
                    path = Singleton<AppEntryPointBase>.Instance.ReplacePathes(path);
                    return GetLanguages(rootElement, path);
                }
            }
        }
        catch (Exception connectException)
        {
            Debug.LogException(connectException);
            return null;
        }
    }

    private static string GetPath(XmlElement root)
    {
        try
        {
            // A missing path element makes Item(0) null and the InnerText access throw; that is
            // logged and becomes null.
            var node = root.GetElementsByTagName("path").Item(0);
            return node.InnerText;
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
            return null;
        }
    }

    private static ICollection<LanguageConfig> GetLanguages(XmlElement root, string dictionaryPath)
    {
        try
        {
            var result = new List<LanguageConfig>();
            var languages = root.GetElementsByTagName("languages").Item(0);
            // A child that lacks any of the three attributes throws, and the whole list is then
            // discarded as null rather than partly kept.
            foreach (XmlNode language in languages.ChildNodes)
            {
                var languageCode = language.Attributes["code"].Value;
                var dicFile = language.Attributes["dic"].Value;
                var affFile = language.Attributes["aff"].Value;
                var languageConfig = new LanguageConfig
                {
                    LanguageCode = languageCode,
                    HunspellDictFile = Path.Combine(dictionaryPath, dicFile),
                    HunspellAffFile = Path.Combine(dictionaryPath, affFile)
                };
                result.Add(languageConfig);
            }

            return result;
        }
        catch (Exception exception)
        {
            Debug.LogException(exception);
            return null;
        }
    }

    public void Dispose()
    {
        SaveUserDictionary();
    }

    ~SpellChecker()
    {
        engine.Dispose();
        Dispose();
    }

    /// <summary>
    /// Requires a supported language, since SpellFactory is used without a null check. The add and
    /// remove actions update both the saved word sets and the live Hunspell instance. The change
    /// therefore applies at once but is written to disk only when Dispose saves.
    /// </summary>
    public Color ShowContextMenu(Vector2 position, float lineHight, string word, Action<string> answer)
    {
        var hunspell = SpellFactory;
        bool isSpellingCorrect = hunspell.Spell(word);
        Action addAction = () =>
        {
            AddToUserDictionary(word);
            hunspell.Add(word);
        };
        Action removeAction = () =>
        {
            RemoveFromUserDictionary(word);
            hunspell.Remove(word);
        };
        List<string> suggesions = hunspell.Suggest(word);
        position = UnityHelpersShared.AdoptScreenToUI(position);
        SuggesionContextMenu.Instance.Show(position, lineHight, word, isSpellingCorrect, suggesions, addAction, removeAction, answer);
        if (!isSpellingCorrect)
        {
            return incorrectWordColor;
        }
        return correctWordColor;
    }

    public void HideContexMenu()
    {
        SuggesionContextMenu.Controller.Instance.IsViewVisible = false;
    }

    /// <summary>
    /// A word moves between the user set and the exclusion set, so it is never in both; the HashSet
    /// ignores duplicates.
    /// </summary>
    private void AddToUserDictionary(string word)
    {
        userWords.Add(word);
        excludeWords.Remove(word);
    }

    private void RemoveFromUserDictionary(string word)
    {
        userWords.Remove(word);
        excludeWords.Add(word);
    }

    private void LoadUserDictionary()
    {
        var userDictionaryPath = Path.Combine(AppEntryPointBase.Instance.CachePath, userDictionaryName);
        userWords = LoadWords(userDictionaryPath);
        var excludeDictionaryPath = Path.Combine(AppEntryPointBase.Instance.CachePath, excludeWordsName);
        excludeWords = LoadWords(excludeDictionaryPath);
        // The exclusion list is applied after the constructor has loaded the common dictionaries,
        // so excluded words are taken out of those dictionaries.
        engine.RemoveWords(excludeWords);
    }

    private void SaveUserDictionary()
    {
        var userDictionaryPath = Path.Combine(AppEntryPointBase.Instance.CachePath, userDictionaryName);
        SaveWords(userWords, userDictionaryPath);
        var excludeDictionaryPath = Path.Combine(AppEntryPointBase.Instance.CachePath, excludeWordsName);
        SaveWords(excludeWords, excludeDictionaryPath);
    }

    /// <summary>
    /// The file holds an integer on the first line and then one word per line. A missing file or a
    /// non-numeric first line gives an empty set. The number itself is not used; reading stops at
    /// the first empty line. An error partway through is logged, and the words read so far are
    /// kept.
    /// </summary>
    private ICollection<string> LoadWords(string path)
    {
        var result = new HashSet<string>();
        if (!File.Exists(path))
        {
            return result;
        }

        try
        {
            using (FileStream fs = File.Open(path, FileMode.Open, FileAccess.Read))
            {
                using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                {
                    string line = sr.ReadLine();
                    if (string.IsNullOrEmpty(line) || !int.TryParse(line, out int count))
                    {
                        return result;
                    }

                    do
                    {
                        line = sr.ReadLine();
                        if (!string.IsNullOrEmpty(line))
                        {
                            result.Add(line);
                        }
                    } while (!string.IsNullOrEmpty(line));
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }

        return result;
    }

    /// <summary>
    /// An empty collection writes nothing and deletes any older file, so a cleared list loads back
    /// as empty.
    /// </summary>
    private void SaveWords(ICollection<string> collection, string path)
    {
        var count = collection.Count;
        if (count <= 0)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
            return;
        }

        try
        {
            using (FileStream fs = File.Open(path, FileMode.Create, FileAccess.Write))
            {
                using (StreamWriter sw = new StreamWriter(fs, Encoding.UTF8))
                {
                    // The count line comes first to match the header that LoadWords checks.
                    sw.WriteLine(count);
                    foreach (var word in collection)
                    {
                        sw.WriteLine(word);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
    }

    /// <summary>
    /// Returns null for empty text, an unsupported language or text with no words. Otherwise it
    /// returns the start and length of each misspelled word, which may be an empty list.
    /// </summary>
    public ICollection<RangeInt> Validate(string text, int cursorIndexPos, bool currentWordChanged, bool elapsedTimeGreaterThenThreshold )
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        if (!IsCurrentLanguageSupported)
        {
            return null;
        }

        var matches = WordsRegex.Matches(text);
        if (matches == null || matches.Count == 0)
        {
            return null;
        }

        var hunspell = SpellFactory;
        var result = new List<RangeInt>(); ;
        foreach (Match match in matches)
        {
            if (match.Success)
            {
                var matchString = match.Value;
                if (!hunspell.Spell(matchString))
                {
                    // A misspelled word is held back only while it is being typed: the caret is
                    // inside it or at either edge, the caret has not moved to another word, and
                    // the text has not been idle past the interval. Example: in 'helo there' with
                    // the caret at 4, the caret touches 'helo' at 0..4, so that word is skipped
                    // until the caret leaves or a second passes.
                    bool dontTakeIntoAttantionText = (!currentWordChanged
                                                        && match.Index <= cursorIndexPos
                                                        && cursorIndexPos <= match.Index + match.Length);
                    dontTakeIntoAttantionText &= (!elapsedTimeGreaterThenThreshold);
                    if (!dontTakeIntoAttantionText)
                    {
                        var incorrectedWordRange = new RangeInt(match.Index, match.Length);
                        result.Add(incorrectedWordRange);
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// cachedParams holds the last seen text, caret and modification time. It is updated in place
    /// only when the text or caret changes, so the idle timer keeps running from the last real
    /// change.
    /// </summary>
    public static ICollection<RangeInt> DetermineIncorrectedWords(UnityEngine.UI.InputField.ParamsOfEditedText currentParams, ref UnityEngine.UI.InputField.ParamsOfEditedText cachedParams, ICollection<RangeInt> previousIncorrectedWordIndexes)
    {
        if (!Instance.IsCurrentLanguageSupported)
        {
            return previousIncorrectedWordIndexes;
        }

        var isCarretPostionChanged = (currentParams.caretPosition != cachedParams.caretPosition);
        var isTextChanged = currentParams.text != cachedParams.text;
        var currentWordChanged = false;
        // The current word counts as changed only when the caret moves without a text change and
        // the old caret lies outside the bounds of the word at the new caret. Example: a reported
        // word begin of 4 with an old caret of 2.
        if (isCarretPostionChanged)
        {
            var wordBeginIndex = currentParams.text.FindCurrentWordBegin(currentParams.caretPosition);
            var wordEndIndex = currentParams.text.FindCurrentWordEnd(currentParams.caretPosition);
            currentWordChanged = !isTextChanged
                                 && (wordBeginIndex > cachedParams.caretPosition
                                 || wordEndIndex < cachedParams.caretPosition);
        }

        // With no change the cached time is kept, so the elapsed check measures idle time since
        // the last edit or caret move.
        var modificationTime = isTextChanged || isCarretPostionChanged
            ? currentParams.modificationTime
            : cachedParams.modificationTime;
        var elapsedTimeGreaterThenThreshold = Time.realtimeSinceStartup - modificationTime > textChangingInterval;

        // Revalidation runs on a text change, a move to another word, or once the text is idle.
        // Otherwise the previous ranges are returned unchanged, even if they are null.
        var incorrectedWordIndexes = isTextChanged || currentWordChanged || elapsedTimeGreaterThenThreshold
            ? Instance.Validate(currentParams.text, currentParams.caretPosition, currentWordChanged, elapsedTimeGreaterThenThreshold)
            : previousIncorrectedWordIndexes;

        if (isTextChanged || isCarretPostionChanged)
        {
            cachedParams.modificationTime = currentParams.modificationTime;
            cachedParams.text = currentParams.text;
            cachedParams.caretPosition = currentParams.caretPosition;
        }

        return incorrectedWordIndexes;
    }

    private static StringBuilder highlighterBuffer = new StringBuilder(1024);
    /// <summary>
    /// indexOffset maps ranges from full-text positions into this text. Ranges wholly before the
    /// text, or starting past its end, are skipped, and the rest are clipped to it. The shared
    /// buffer is overwritten on each call; an exception is logged and the partly tagged text is
    /// returned.
    /// </summary>
    public static string HighlightIncorrectWords(string text, int indexOffset, ICollection<RangeInt> incorrectedWords)
    {
        if (incorrectedWords == null || incorrectedWords.Count == 0)
        {
            return text;
        }

        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        highlighterBuffer.Length = 0;
        highlighterBuffer.Append(text);
        int offset = 0;
        
        try
        {
            foreach (var wordRange in incorrectedWords)
            {
                var start = wordRange.start - indexOffset;
                var end = wordRange.end - indexOffset;
                if (start < 0 && end <= 0)
                {
                    continue;
                }

                if (text.Length<=start)
                {
                    continue;
                }

                start = Math.Max(start, 0);
                end = Math.Min(end, text.Length);
                var length = end - start ;
                if(length <= 0)
                {
                    continue;
                }

                var incorrectWord = text.Substring(start, length);
                var highlightedWord = $"{startHightligtingTag}{incorrectWord}{endHightligtingTag}";
                // Each earlier wrap shifts later positions by 25, which offset tracks, so ranges
                // must arrive in ascending start order. Example: ranges (0,4) and (5,5) in 'helo
                // wrold' are wrapped at 0 and then at 5+25=30.
                var incorrectWordCharOffset = start + offset;
                highlighterBuffer.Replace(incorrectWord, highlightedWord, incorrectWordCharOffset, length);
                offset += startHightligtingTag.Length + endHightligtingTag.Length;
            }
        }
        catch (Exception exception)
        {
            Debug.LogException(exception);
        }


        return highlighterBuffer.ToString();
    }

    /// <summary>
    /// Maps a position in tagged text back to plain text by subtracting the length of the tags that
    /// precede it.
    /// </summary>
    public static int HighlightedText2PlaneText(string text, int highlightedTextPos)
    {
        var correction = CountHighlightCorrection(text, highlightedTextPos);
        var planeTextPos = highlightedTextPos - correction;
        return planeTextPos;
    }

    private static int CountHighlightCorrection(string text, int pos)
    {
        var offset = pos;
        int correction = 0;
        while ((offset = text.LastIndexOf(startHightligtingTag, offset)) >= 0)
        {
            correction += startHightligtingTag.Length;
        }

        offset = pos;
        while ((offset = text.LastIndexOf(endHightligtingTag, offset)) >= 0)
        {
            correction += endHightligtingTag.Length;
        }

        return correction;
    }

    /// <summary>
    /// Maps a plain-text caret to tagged text. Each range ending after fromIndex adds 17 if it
    /// starts at or before the caret, and 8 more if it also ends at or before it. Example: caret 6
    /// with range (0,4) gives 6+17+8=31, while caret 2 inside that word gives 2+17=19.
    /// </summary>
    public static int CursorCorrector(int planeTextCursorPosition, int fromIndex, ICollection<RangeInt> incorrectedWordIndexes)
    {
        if (incorrectedWordIndexes == null || incorrectedWordIndexes.Count == 0)
        {
            return planeTextCursorPosition;
        }

        int correction = 0;
        foreach (var wordRange in incorrectedWordIndexes)
        {
            if (wordRange.end > fromIndex)
            {
                if (wordRange.start <= planeTextCursorPosition)
                {
                    correction += startHightligtingTag.Length;
                }

                if (wordRange.end <= planeTextCursorPosition)
                {
                    correction += endHightligtingTag.Length;
                }
            }
        }

        return planeTextCursorPosition + correction;
    }
}
