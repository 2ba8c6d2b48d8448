/*
 * Pools StringBuilder instances in a static queue. Construction takes a queued builder or makes a
 * new one, and Dispose clears the builder and queues it for reuse. Callers therefore read ToString
 * before disposing.
 */
using System.Collections.Generic;
using System.Text;

namespace aux
{
    public readonly struct SharedStringBuilder : System.IDisposable
    {
        private static Queue<StringBuilder> builders;

        public readonly StringBuilder StringBuilder;

        public SharedStringBuilder(out StringBuilder sb)
        {
            StringBuilder = GetBuilder();
            sb = StringBuilder;
        }

        /// <summary>
        /// Dispose exactly once per construction; disposing a copy as well would queue the same
        /// builder twice.
        /// </summary>
        public void Dispose()
        {
            ReleaseBuilder(StringBuilder);
        }

        private static StringBuilder GetBuilder()
        {
            if (builders == null || builders.Count == 0)
            {
                return new StringBuilder();
            }

            return builders.Dequeue();
        }

        private static void ReleaseBuilder(StringBuilder builder)
        {
            builder.Clear();
            builders ??= new Queue<StringBuilder>();
            builders.Enqueue(builder);
        }
    }
}
