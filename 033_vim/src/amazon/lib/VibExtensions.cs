/*
 * Adds a StringBuilder Clear extension that sets Length to zero and returns the builder.
 */
using System.Text;

namespace amazon.lib
{
    public static class VibExtensions
    {
        public static StringBuilder Clear(this StringBuilder builder)
        {
            builder.Length = 0;
            return builder;
        }
    }
}
