/*
 * Reads a CSV's fields two at a time as key/value pairs, the layout FromDictionary writes; e.g.
 * a,1,,2,b gives (a,1), skips the empty-key pair and stops at the unpaired b.
 */
using System.Collections.Generic;
using System.Linq;

namespace Korero.Serialization
{
    public static class Extensions
    {
        public static IEnumerable<KeyValuePair<string, string>> ToKeyValue(this CSV csv)
        {
            foreach (var pairGroup in csv.Select((o, p) => new { o, p }).GroupBy(q => q.p / 2, q => q.o))
            {
                var pair = pairGroup.ToArray();
                if (pair.Length != 2) break;
                var key = pair[0];
                if (string.IsNullOrEmpty(key)) continue;
                var value = pair[1];
                yield return new KeyValuePair<string, string>(key, value);
            }
        }
    }
}
