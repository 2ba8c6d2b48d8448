// Written for the build: ralveto.Utils.ShortNum, a count written short for the logs and progress
// texts (1234 -> "1.2K", 5600000 -> "5.6M").
using System.Globalization;

namespace ralveto
{
    public static partial class Utils
    {
        public static string ShortNum(long n)
        {
            var a = n < 0 ? -(double)n : n;
            string s = a >= 1e9 ? (a / 1e9).ToString("0.#", CultureInfo.InvariantCulture) + "G"
                : a >= 1e6 ? (a / 1e6).ToString("0.#", CultureInfo.InvariantCulture) + "M"
                : a >= 1e3 ? (a / 1e3).ToString("0.#", CultureInfo.InvariantCulture) + "K"
                : a.ToString(CultureInfo.InvariantCulture);
            return n < 0 ? "-" + s : s;
        }
    }
}
