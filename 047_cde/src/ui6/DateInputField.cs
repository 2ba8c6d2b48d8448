/*
 * Reformats a date as it is typed into a Unity InputField and parses it with the current culture's
 * short date pattern. Awake hooks the field's character filter, change and end-edit callbacks and
 * a clear button. A change that only appends to the last accepted text is normalised: separators
 * become '/', the text is split into at most three parts, and each part is padded, capped or split
 * by its day, month or year rule, with extra digits carried into the next part. Value is parsed
 * once the text is as long as the pattern, and the error stroke appears only when editing ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;


namespace ui6
{
	public class DateInputField: MonoBehaviour
	{
		[SerializeField] InputField inputField;
		[SerializeField] Button clearInputBtn;
		[SerializeField] Image errorStroke;
		
		/// <summary>
		/// Holds the parsed date, or null while the text is empty or does not yet parse; set by
		/// SetValue, the clear button and each text change.
		/// </summary>
		public DateTime? Value { get; private set; }
		/// <summary>
		/// Reads the field's text directly, so it can be false while Value is null, e.g. for a
		/// partly typed date.
		/// </summary>
		public bool IsEmpty => string.IsNullOrEmpty(inputField.text);
		
		public event Action OnValueChanged;
		public event Action OnValueCleared;

		/// <summary>
		/// Read on every use, so a change of CurrentCulture applies from the next keystroke; the
		/// pattern's parts, separator and length drive both formatting and parsing.
		/// </summary>
		static DateTimeFormatInfo DateFormat => CultureInfo.CurrentCulture.DateTimeFormat;
		static string DateSeparator => DateFormat.DateSeparator;
		static string DatePattern => DateFormat.ShortDatePattern;

		/// <summary>
		/// The pattern is expected to split into exactly three parts (day, month and year in some
		/// order); ProcessParts logs an error otherwise.
		/// </summary>
		const int DatePatternPartsCount = 3;

		/// <summary>
		/// Internal separator: all punctuation, symbols and whitespace in the input are mapped to
		/// it before splitting, whatever the culture's separator is.
		/// </summary>
		const char InputPartSeparator = '/';
		const char DatePatternPartDay = 'd';
		const char DatePatternPartMonth = 'M';
		const char DatePatternPartYear = 'y';

		const int MaxDayNum = 31;
		/// <summary>
		/// A single typed day digit above this cannot start a two-digit day, so it is completed at
		/// once, e.g. "4" becomes "04"; 0 to 3 stay open for a second digit. MaxMonthFirstDigit
		/// plays the same role for months.
		/// </summary>
		const int MaxDayFirstDigit = 3;

		const int MaxMonthNum = 12;
		const int MaxMonthFirstDigit = 1;

		/// <summary>
		/// True when the text is empty or parsed; HandleInputDone shows the error stroke when it is
		/// false.
		/// </summary>
		bool isParseSuccess;

        void Awake()
		{
			// ValidateInput filters single characters before HandleInputValueChanged sees the
			// whole text.
			inputField.onValidateInput = ValidateInput;
			inputField.onValueChanged.AddListener(HandleInputValueChanged);
			inputField.onEndEdit.AddListener(HandleInputDone);
			clearInputBtn.onClick.AddListener(HandleClearButtonClick);
        }

        /// <summary>
        /// Sets the date from code, formats it with the culture's short date pattern, and resets
        /// error and validation state so the next keystroke is checked against this text;
        /// OnValueChanged fires only when callChanges is true.
        /// </summary>
        public void SetValue(DateTime? dateTime, bool callChanges = false)
        {
	        Value = dateTime;
	        var textValue = !dateTime.HasValue? string.Empty : dateTime.Value.ToString(DateFormat.ShortDatePattern);
	        isParseSuccess = true;
	        isValidationEnabled = true;
	        lastInputValue = textValue;
	        // Setting without notify keeps HandleInputValueChanged from reformatting the text just
	        // written.
	        inputField.SetTextWithoutNotify(textValue);
	        clearInputBtn.interactable = !string.IsNullOrEmpty(textValue);
	        errorStroke.enabled = false;
	        
	        if (callChanges)
		        OnValueChanged?.Invoke();
        }

        /// <summary>
        /// Accepts digits, punctuation, symbols and whitespace; any other character, such as a
        /// letter, is replaced by char 0, which the InputField treats as rejected.
        /// </summary>
        char ValidateInput(string text, int charIndex, char addedChar)
		{
			if (Char.IsDigit(addedChar)
			    || Char.IsPunctuation(addedChar)
			    || Char.IsSymbol(addedChar)
			    || Char.IsWhiteSpace(addedChar))
			{
				return addedChar;
			}

			return (char)0;
		}

		/// <summary>
		/// Clears text and state without running HandleInputValueChanged, then raises
		/// OnValueChanged before OnValueCleared.
		/// </summary>
		void HandleClearButtonClick()
		{
			inputField.SetTextWithoutNotify(string.Empty);
			
			lastInputValue = string.Empty;
			isParseSuccess = true;
			Value = null;
			clearInputBtn.interactable = false;
			errorStroke.enabled = false;

			OnValueChanged?.Invoke();
			OnValueCleared?.Invoke();
		}

		/// <summary>
		/// Ending the edit turns automatic formatting back on and is the only place that shows the
		/// error stroke; while typing, HandleInputValueChanged keeps it hidden.
		/// </summary>
		void HandleInputDone(string value)
		{
			isValidationEnabled = true;
			errorStroke.enabled = !isParseSuccess;
		}

		/// <summary>
		/// Runs on every text change. When formatting is on and the edit only appended characters,
		/// the text is rebuilt from processed parts; otherwise formatting switches off and the text
		/// is kept as typed. Trace with pattern dd/MM/yyyy: "4" becomes "04"; typing 5 then gives
		/// "045", the day takes "04/" and carries "5" into the month, which becomes "05", so the
		/// text is "04/05".
		/// </summary>
		void HandleInputValueChanged(string value)
		{
			// An empty field restarts formatting and the append check from scratch, e.g. after the
			// user deletes everything.
			if (string.IsNullOrEmpty(value))
			{
				isValidationEnabled = true;
				lastInputValue = string.Empty;
			}
			if(isValidationEnabled && CheckIsEditAppendAtEnd(value))
			{
				value = PrepareInputValueForParsing(value);
				
				var parts = SplitInputToDateParts(value);
				var processedParts = ProcessParts(parts);

				// sb is reused here only after PrepareInputValueForParsing has returned its
				// string, since both use the same builder.
				sb.Clear();
				foreach (var part in processedParts)
					sb.Append(part);

				value = sb.ToString();
			}
			else
				isValidationEnabled = false;
			
			DateTime date;
			// Parsing waits until the text is at least as long as the pattern, e.g. 10 characters
			// for dd/MM/yyyy, so "04/05/2" leaves Value null. Empty text counts as success; any
			// other failure does not.
			if (value.Length >= DatePattern.Length && DateTime.TryParse(value, DateFormat, DateTimeStyles.None, out date))
			{
				Value = date;
				isParseSuccess = true;
			}
			else
			{
				Value = null;
				isParseSuccess = string.IsNullOrEmpty(value);
			}
			
			lastInputValue = value;
			inputField.SetTextWithoutNotify(value);
			// Processing can insert zeros and separators, so the caret is moved to the end; during
			// free editing it stays where the user put it.
			if (isValidationEnabled)
				inputField.caretPosition = value.Length;
			clearInputBtn.interactable = !string.IsNullOrEmpty(value);
			errorStroke.enabled = false;

			OnValueChanged?.Invoke();
		}

		/// <summary>
		/// True only if the new text starts with the previous accepted text and is not shorter,
		/// i.e. characters were added at the end; deletions and edits in the middle return false.
		/// </summary>
		bool CheckIsEditAppendAtEnd(string value)
		{
			if (value.Length < lastInputValue.Length)
				return false;

			return value.StartsWith(lastInputValue);
		}

		/// <summary>
		/// Replaces each punctuation, symbol or whitespace character with '/' in place, keeping
		/// length and positions; a separator of several characters therefore yields empty parts
		/// that SplitInputToDateParts drops.
		/// </summary>
		string PrepareInputValueForParsing(string value)
		{
			// We replace with our own separator for easier processing, as the user's input may not match
			// the system settings
			sb.Clear();
			sb.Append(value);
			
			for (int i = 0; i < value.Length; i++)
			{
				var c = value[i];

				if (Char.IsPunctuation(c) || Char.IsSymbol(c) || Char.IsWhiteSpace(c))
					sb[i] = InputPartSeparator;
			}

			return sb.ToString();
		}

		/// <summary>
		/// Splits on '/' and keeps at most the first three pieces, dropping empty ones except the
		/// last, so "4//5" gives ["4","5"] and "04/" gives ["04",""]; that trailing empty part
		/// makes the day no longer the part in focus.
		/// </summary>
		ICollection<string> SplitInputToDateParts(string value)
		{
			var split = value.Split(InputPartSeparator);

			var parts = new List<string>();
			int splitCount = split.Length > DatePatternPartsCount ? DatePatternPartsCount : split.Length;
			
			for (int i = 0; i < splitCount; i++)
			{
				var currentSplit = split[i];
				bool currentSplitNotEmpty = !string.IsNullOrEmpty(currentSplit);
				bool isLast = i == splitCount - 1;
				if (currentSplitNotEmpty || isLast)
					parts.Add(currentSplit);
			}

			return parts;
		}

		/// <summary>
		/// Walks the three pattern parts in order, feeding each typed part plus any overflow from
		/// the previous one to ProcessPart, and stops at the first part that is still empty.
		/// Overflow can create parts the user has not typed yet, which are appended to the list.
		/// </summary>
		IEnumerable<string> ProcessParts(IEnumerable<string> origParts)
		{
			var patternParts = DatePattern.Split(DateSeparator);
			if (patternParts.Length != DatePatternPartsCount)
				Debug.LogErrorFormat("Date pattern {0} part count does not match expected {1}", DatePattern, DatePatternPartsCount);

			var processedParts = new List<string>(origParts);
			string overflow = string.Empty;
			for (int i = 0; i < DatePatternPartsCount; i++)
			{
				string part;
				if (i < processedParts.Count)
					part = processedParts[i];
				else
					part = string.Empty;
				
				if (!string.IsNullOrEmpty(overflow))
					part = string.Format("{0}{1}", overflow, part);

				if (string.IsNullOrEmpty(part))
					break;

				// Only the last typed part, or one made from overflow, may still receive digits;
				// earlier parts are treated as finished, so they get padded and closed with the
				// separator.
				bool isPartInFocus = i >= processedParts.Count - 1;
				var patternPart = patternParts[i];
				part = ProcessPart(patternPart, part, isPartInFocus, out overflow);
				
				if(i < processedParts.Count)
					processedParts[i] = part;
				else
					processedParts.Add(part);
			}

			return processedParts;
		}

		/// <summary>
		/// Picks the rule by the pattern part's first letter; a one-letter pattern such as "d"
		/// leaves single digits unpadded, while "dd" pads them to two.
		/// </summary>
		string ProcessPart(string partPattern, string part, bool isPartInFocus, out string overflow)
		{
			overflow = string.Empty;
			string processedPart;
			
			bool allowSingleDigit = partPattern.Length == 1;
			
			if(partPattern.StartsWith(DatePatternPartDay))
				processedPart = ProcessDayPart(part, allowSingleDigit, isPartInFocus, out overflow);
			else if (partPattern.StartsWith(DatePatternPartMonth))
				processedPart = ProcessMonthPart(part, allowSingleDigit, isPartInFocus, out overflow);
			else if (partPattern.StartsWith(DatePatternPartYear))
				processedPart = ProcessYearPart(part);
			else
			{
				processedPart = part;
				Debug.LogErrorFormat("Weird pattern for part: {0}; pattern {1}", part, partPattern);
			}

			return processedPart;
		}

		/// <summary>
		/// Splits by length: more than two characters are cut after two, and the rest, plus
		/// anything the two-digit rule pushes back, is carried as overflow into the next part.
		/// </summary>
		string ProcessDayPart(string part, bool allowSingleDigit, bool isPartInFocus, out string overflow)
		{
			string processedPart;
			
			if (part.Length > 2)
			{
				overflow = part.Substring(2);
				var split = part.Substring(0, 2);
				
				processedPart = ProcessTwoDigitDayPart(split, allowSingleDigit, out var subOverflow);

				overflow = string.Format("{0}{1}", subOverflow, overflow);
			}
			else if (part.Length == 2)
			{
				processedPart = ProcessTwoDigitDayPart(part, allowSingleDigit, out overflow);
			}
			else if (part.Length == 1)
			{
				processedPart = ProcessSingleDigitDayPart(part, allowSingleDigit, isPartInFocus, out overflow);
			}
			else
			{
				processedPart = part;
				overflow = string.Empty;
				Debug.LogErrorFormat("Weird day part {0}", part);
			}

			return processedPart;
		}

		/// <summary>
		/// Handles a complete two-digit day: 00 becomes the first day, 01 to 31 are kept, and a
		/// value above 31 keeps only its first digit as a finished day and pushes the second digit
		/// forward. Each result ends with the culture's separator.
		/// </summary>
		string ProcessTwoDigitDayPart(string part, bool allowSingleDigit, out string overflow)
		{
			string processedPart;
			
			if (!Int32.TryParse(part, out var value))
				Debug.LogErrorFormat("Failed to parse day number part: {0}", part);

			if (value <= 0)
			{
				// 0 in the first digit was typed
				processedPart = allowSingleDigit ? "1" : "01";
				processedPart = string.Format("{0}{1}", processedPart, DateSeparator);
				overflow = string.Empty;
			}
			else if (value > MaxDayNum)
			{
				// E.g. "35": "3" becomes "03" plus the separator and "5" moves into the month.
				overflow = part.Substring(1);
				var split = part.Substring(0, 1);
				
				processedPart = ProcessSingleDigitDayPart(split, allowSingleDigit, false, out var subOverflow);
				
				overflow = string.Format("{0}{1}", subOverflow, overflow);
			}
			else
			{
				processedPart = string.Format("{0}{1}", part, DateSeparator);
				overflow = string.Empty;
			}

			return processedPart;
		}

		/// <summary>
		/// With moreInputPossible true, 0 to 3 are left as typed to await a second digit and 4 to 9
		/// are padded; when false, the digit is padded (0 becomes the first day) and the separator
		/// is appended.
		/// </summary>
		string ProcessSingleDigitDayPart(string part, bool allowSingleDigit, bool moreInputPossible, out string overflow)
		{
			string processedPart;
			
			if (!Int32.TryParse(part, out var value))
				Debug.LogErrorFormat("Failed to parse day number part: {0}", part);

			// Case when 0 was typed and it is not the last part of day month or year
			if (value <= 0 && !moreInputPossible)
			{
				// 0 in the first digit was typed
				processedPart = allowSingleDigit ? "1" : "01";
			}
			// Need to add 0 before a single digit
			else if (value > MaxDayFirstDigit || !moreInputPossible)
			{
				processedPart = allowSingleDigit ? part : string.Format("{0}{1}", '0', part);
			}
			// Case when the day is small enough to have more digits but it's not the last part going now
			else
			{
				processedPart = part;
			}
			

			if (!moreInputPossible)
			{
				processedPart = string.Format("{0}{1}", processedPart, DateSeparator);
			}

			overflow = string.Empty;

			return processedPart;
		}
		
		/// <summary>
		/// Same flow as ProcessDayPart, but months stop at 12 and only 0 or 1 stays open for a
		/// second digit, e.g. "2" becomes "02" and "13" becomes "01" plus the separator, with "3"
		/// carried forward.
		/// </summary>
		string ProcessMonthPart(string part, bool allowSingleDigit, bool isPartInFocus, out string overflow)
		{
			string processedPart;
			
			if (part.Length > 2)
			{
				overflow = part.Substring(2);
				var split = part.Substring(0, 2);
				
				processedPart = ProcessTwoDigitMonthPart(split, allowSingleDigit, out var subOverflow);

				overflow = string.Format("{0}{1}", subOverflow, overflow);
			}
			else if (part.Length == 2)
			{
				processedPart = ProcessTwoDigitMonthPart(part, allowSingleDigit, out overflow);
			}
			else if (part.Length == 1)
			{
				processedPart = ProcessSingleDigitMonthPart(part, allowSingleDigit, isPartInFocus, out overflow);
			}
			else
			{
				processedPart = part;
				overflow = string.Empty;
				Debug.LogErrorFormat("Weird month part {0}", part);
			}

			return processedPart;
		}
        
		string ProcessTwoDigitMonthPart(string part, bool allowSingleDigit, out string overflow)
		{
			string processedPart;
			
			if (!Int32.TryParse(part, out var value))
				Debug.LogErrorFormat("Failed to parse month number part: {0}", part);

			if (value <= 0)
			{
				// 0 in the first digit was typed
				processedPart = allowSingleDigit ? "1" : "01";
				processedPart = string.Format("{0}{1}", processedPart, DateSeparator);
				overflow = string.Empty;
			}
			else if (value > MaxMonthNum)
			{
				overflow = part.Substring(1);
				var split = part.Substring(0, 1);
				
				processedPart = ProcessSingleDigitMonthPart(split, allowSingleDigit, false, out var subOverflow);
				
				overflow = string.Format("{0}{1}", subOverflow, overflow);
			}
			else
			{
				processedPart = string.Format("{0}{1}", part, DateSeparator);
				overflow = string.Empty;
			}

			return processedPart;
		}

		string ProcessSingleDigitMonthPart(string part, bool allowSingleDigit, bool moreInputPossible, out string overflow)
		{
			string processedPart;
			
			if (!Int32.TryParse(part, out var value))
				Debug.LogErrorFormat("Failed to parse month number part: {0}", part);

			// Case when 0 was typed and it is not the last part of day month or year
			if (value <= 0 && !moreInputPossible)
			{
				// 0 in the first digit was typed
				processedPart = allowSingleDigit ? "1" : "01";
			}
			// Need to add 0 before a single digit
			else if (value > MaxMonthFirstDigit || !moreInputPossible)
			{
				processedPart = allowSingleDigit ? part : string.Format("{0}{1}", '0', part);
			}
			// Case when the month is small enough to have more digits but it's not the last part going now
			else
			{
				processedPart = part;
			}
			

			if (!moreInputPossible)
			{
				processedPart = string.Format("{0}{1}", processedPart, DateSeparator);
			}

			overflow = string.Empty;

			return processedPart;
		}

		/// <summary>
		/// Cuts the year to as many digits as the pattern has 'y' letters, e.g. "20245" becomes
		/// "2024" for yyyy; it never pads, adds a separator or sets overflow, so extra digits are
		/// dropped.
		/// </summary>
		string ProcessYearPart(string part)
		{
			var patternYearDigitCount = DatePattern.Count(x => x == DatePatternPartYear);
			
			string processedPart;
			
			if (part.Length > patternYearDigitCount)
				processedPart = part.Substring(0, patternYearDigitCount);
			else
				processedPart = part;

			return processedPart;
		}

		/// <summary>
		/// Static, so every DateInputField shares one builder.
		/// </summary>
		static StringBuilder sb = new StringBuilder();

		/// <summary>
		/// The text as last accepted or written; CheckIsEditAppendAtEnd compares new text against
		/// it.
		/// </summary>
		string lastInputValue = string.Empty;
		/// <summary>
		/// False while the user edits anywhere but the end; the text is then only parsed, not
		/// reformatted.
		/// </summary>
		bool isValidationEnabled = true;
	}
}
