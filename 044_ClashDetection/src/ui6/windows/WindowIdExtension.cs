/*
 * Maps a window id to one character: negatives give '0', 0–9 give their digit, and higher ids give
 * letters from 'A'.
 */
using UnityEngine;

namespace ui6.windows
{
    public static class WindowIdExtension
    {
        public static char ToStatChar(this WindowId windowId)
        {
            int id = (int)windowId;
            if (id < 0)
                return '0';

            if (id < 10)
                return id.ToString()[0];

            // For example, id 12 becomes 2 here and yields 'C'.
            id = id - 10;
            return (char)('A' + id);
        }
    }
}
