using UnityEngine;

namespace fts
{

    public static class FtsHelpers
    {
        /// <summary>
        /// Завязываем строку поиска в кавычки, чтобы искать строку целиком. Но не завязываем, если юзер завязал его сам.
        /// </summary>
        public static string ProcessRequestString(string userInput)
        {
            // Trimming first means whitespace-only input returns empty and surrounding spaces do
            // not stop the quote check.
            userInput = userInput.Trim();

            if (userInput.Length == 0)
            {
                return userInput;
            }

            // A lone quote character matches both checks and is returned unchanged.
            if (userInput[0] == '"' && userInput[userInput.Length - 1] == '"') // если начало и конец в кавычках, не трогаем
            {
                return userInput;
            }

            return "\"" + userInput + "\""; // послать покавыченную строку в индекс
        }
    }
}
