/*
 * Reads and edits text of the form k=v&k2=v2 by splitting on & and then on =, with no escaping of
 * either character. Segments that do not split into exactly two parts, such as flag or a=b=c, are
 * ignored by Get and Decode and dropped by Set and Delete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Korero.Serialization
{
    public static class KeyValue
    {


        #region Query

        public static string Get(string key, string data)
        {
            return data.Split('&')
                .Select(o => o.Split('=')).Where(o => o.Length.Equals(2) && o[0] == key)
                .Select(o => o[1]).FirstOrDefault();
        }

        /// <summary>
        /// Removes every segment with this key and appends the new pair last, e.g. Set("a", "9",
        /// "a=1&amp;b=2") gives b=2&amp;a=9.
        /// </summary>
        public static string Set(string key, string value, string data) => string.Join("&",
                data.Split('&').Select(o => o.Split('=')).Where(o => o.Length.Equals(2) && o[0] != key).Select(o => o[0] + "=" + o[1])
                    .Concat(new[] { key + "=" + value }));

        public static string Delete(string key, string data) => string.Join("&",
            data.Split('&').Select(o => o.Split('=')).Where(o => o.Length.Equals(2) && o[0] != key).Select(o => o[0] + "=" + o[1]));

        /// <summary>
        /// With duplicate keys the first value wins.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> Decode(string data) =>
            data.Split('&').Select(o => o.Split('=')).Where(o => o.Length.Equals(2)).Select(o => new { k = o[0], v = o[1] }).GroupBy(o => o.k).ToDictionary(o => o.Key, p => p.FirstOrDefault()?.v);

        public static string Encode(Dictionary<string, string> data) => string.Join("&", data.Select(o => o.Key + "=" + o.Value));

        public static string Encode(IEnumerable<KeyValuePair<string, string>> data) => string.Join("&", data.Select(o => o.Key + "=" + o.Value));

        /// <summary>
        /// Blocks on each task's Result in turn while joining.
        /// </summary>
        public static string Encode(IEnumerable<KeyValuePair<Task<string>, Task<string>>> data) => string.Join("&", data.Select(o => o.Key.Result + "=" + o.Value.Result));

        #endregion

    }
}
