/*
 * Splits a sequence lazily into consecutive chunks of batchSize items, which is how CSV users are
 * grouped into queries.
 */
using System.Collections.Generic;
using System.Linq;

namespace Graph_InstallTeamsApp
{
    internal static class Extension
    {
        public static IEnumerable<IEnumerable<TSource>> Batch<TSource>(
                                                        this IEnumerable<TSource> source, int batchSize)
        {
            var items = new TSource[batchSize];
            var count = 0;

            foreach (var item in source)
            {
                items[count++] = item;

                if (count == batchSize)
                {
                    yield return items;
                    // A new array is allocated after each yield so that later items do not
                    // overwrite a chunk already handed out.
                    items = new TSource[batchSize];
                    count = 0;
                }
            }

            // Leftover items form a shorter last chunk, so 23 items with batchSize 10 give chunks
            // of 10, 10 and 3.
            if (count > 0)
                yield return items.Take(count);
        }
    }
}
