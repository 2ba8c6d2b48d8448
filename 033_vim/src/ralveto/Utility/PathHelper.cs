using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ralveto.Utility
{
    public static class PathHelper
    {
        #region General path functionality

        /// <summary>
        /// Replaces invalid path characters with '_'
        /// </summary>
        public static string SanitizeFileName(string fileName)
        {
            // Null or empty input is returned as is.
            if (fileName.NullOrEmpty())
                return fileName;

            //First concern with removing any characters invalid for folders
            string fileNameSanitizedAsFolder = SanitizeFolderName(fileName);

            //Then concern with file names only
            //i.e. file names cannot include '\' or '/', despite the fact that those
            //are valid folder name characters
            var builder = new StringBuilder();

            //Now, replace bad characters (machinecode garbage etc) with '_'
            foreach (char character in fileNameSanitizedAsFolder)
            {
                switch (character)
                {
                    // File names additionally replace plain slashes, which the folder pass keeps.
                    case '\\':
                    case '/':
                        builder.Append('_');
                        continue;
                    default:
                        // The set from Path.GetInvalidFileNameChars depends on the platform.
                        if (Path.GetInvalidFileNameChars().Contains(character) || !IsGenerallyPathSafe(character))
            builder.Append('_');
                        else
                            builder.Append(character);
                        break;
                }
            }

            //We cannot start with a whitespace. Replace all leading whitespace with '_' until we hit a concrete character.
            string buildString = builder.ToString();
            // Each leading whitespace character is swapped one-for-one, so the length and indices
            // stay aligned with the enumerated original. For example, "  a b" becomes "__a b".
            // Trailing whitespace is kept.
            foreach ((char symbol, int index) in buildString
                .Select((symbol, index) => (symbol, index)))
            {
                //Stop at the first non-whitespace character...
                if (!char.IsWhiteSpace(symbol))
                    break;

                //...and replace all before that
                buildString = buildString
                    .Remove(index, 1)
                    .Insert(index, "_");
            }

            return buildString;
        }
        
        /// <summary>
        /// The output has the same length as the input, with one character per UTF-16 unit.
        /// </summary>
        public static string SanitizeFolderName(string folderName)
        {
            if (folderName.NullOrEmpty())
                return folderName;

            var sanitizedStringBuilder = new StringBuilder();

            foreach (char character in folderName)
            {
                switch (character)
                {
                    //Characters invalid in Windows paths, and their fullwidth forms
                    case '"':
                    case '＂': // \uFF02 fullwidth

                    case '*':
                    case '＊': // fullwidth

                    case ':':
                    case '：': // fullwidth
                    
                    case '<':
                    case '＜': // fullwidth
                    case '>':
                    case '＞': // fullwidth
                    case '?':
                    case '？': // fullwidth
                    case '|':
                    case '｜': // fullwidth
                        sanitizedStringBuilder.Append('_');
                        continue;

                    case '／': // fullwidth
                    case '＼': // fullwidth
                        // plain slashes are kept here to leave directory structures intact,
                        // only their fullwidth forms are replaced.
                        sanitizedStringBuilder.Append('_');
                        continue;
                }

                if (Path.GetInvalidPathChars().Contains(character) || !IsGenerallyPathSafe(character))
                    sanitizedStringBuilder.Append('_');
                else
                    sanitizedStringBuilder.Append(character);
            }

            return sanitizedStringBuilder.ToString();
        }

        public static bool IsGenerallyPathSafe(char character)
        {
            int characterAsInt = (int)character;

            //Do not accept control characters.
            //Refer to http://en.wikipedia.org/wiki/Control_character#In_Unicode
            if (characterAsInt < 0x0020)   //Control characters
                return false;
            // This range includes DEL (0x7F) and the C1 controls up to 0x9F.
            if (characterAsInt >= 0x007F && characterAsInt < 0x00A0)   //Control characters
                return false;
            return true;
        }

        #endregion
    }
}
