/*
 * Holds one CSV record as an ordered list of string fields and converts it to and from text,
 * string arrays, sets and string dictionaries. Every constructor except the empty one ends in the
 * string constructor. Input is first written out with ToStringCSV or FromDictionary, then parsed
 * back into Store with FromStringCSV. The implicit conversions go through these same constructors
 * and ToStringCSV.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Korero.Serialization
{
    public class CSV : IReadOnlyCollection<string>
    {
        public int Length => Store.Count;
        /// <summary>
        /// Starts empty, so the parameterless constructor gives a record with zero fields.
        /// </summary>
        protected List<string> Store = new List<string>();

        public CSV(string csv)
        {
            Store = FromStringCSV(csv).ToList();
        }

        /// <summary>
        /// Serializes and then reparses rather than copying, so a null element comes back as an
        /// empty field.
        /// </summary>
        public CSV(IEnumerable<string> csv) : this(ToStringCSV(csv))
        {
        }

        public CSV()
        {
        }

        public CSV(IDictionary<string, string> dictionary) : this(FromDictionary<string, string>(dictionary))
        {
        }
        public CSV(ISet<string> set) : this(set.ToList())
        {
        }
        public IEnumerator<string> GetEnumerator() => Store.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => Store.GetEnumerator();

        public int Count => Store.Count;

        public override string ToString() => ToStringCSV(Store);

        public static implicit operator string(CSV csv)
        {
            return ToStringCSV(csv);
        }

        public static implicit operator CSV(string @string)
        {
            return new CSV(@string);
        }

        public static implicit operator CSV(Dictionary<string, string> dictionary)
        {
            return new CSV(FromDictionary<string, string>(dictionary));
        }

        public static implicit operator string[](CSV csv)
        {
            return csv.ToArray();
        }

        public static implicit operator CSV(string[] array)
        {
            return new CSV(array);
        }

        public string[] ToArray()
        {
            return Store.ToArray();
        }

        /// <summary>
        /// Flattens the dictionary into key,value,key,value text, pairing keys and values by
        /// position in their enumerations, e.g. {"a b": "1"} gives "a b",1; Extensions.ToKeyValue
        /// reads this layout back into pairs.
        /// </summary>
        internal static string FromDictionary<K, V>(IDictionary<K, V> input)
        {
            return string.Join(",",
                input.Keys.Select(o => o.ToString())
                    .Zip(input.Values.Select(o => o.ToString()),
                        (o, p) => string.Join(",", new[]
                        {
                            o.Replace("\"", "\"\"").IndexOfAny(CsvEscapeCharacters) == -1 ? o : "\"" + o.Replace("\"", "\"\"") + "\"",
                            p.Replace("\"", "\"\"").IndexOfAny(CsvEscapeCharacters) == -1 ? p : "\"" + p.Replace("\"", "\"\"") + "\""
                        })));
        }
        
        /// <summary>
        /// Space is included, so any field holding a space is quoted, although the parser treats
        /// only comma and quote specially.
        /// </summary>
        static readonly char[] CsvEscapeCharacters = { '\"', ' ', ',', '\r', '\n' };
        protected static string ToStringCSV(IEnumerable<string> csv)
        {
            var fields = csv.ToList();
            // A single empty element is written as "" so that it still reads back as one field.
            if (fields.Count == 1 && string.IsNullOrEmpty(fields.Single()))
            {
                return "\"\"";
            }

            // Quotes are doubled before the escape test, and the quote is itself an escape
            // character, so e.g. x"y becomes "x""y"; an empty list joins to an empty string, which
            // parses back as zero fields.
            return string.Join(",", fields
                .Select(o => string.IsNullOrEmpty(o) ? string.Empty : o.Replace("\"", "\"\""))
                .Select(o => o.IndexOfAny(CsvEscapeCharacters) == -1 ? o : "\"" + o + "\""));
        }

        /// <summary>
        /// Quote characters are never copied into a field, except one for each doubled pair inside
        /// quotes.
        /// Outside quotes, n commas give n+1 fields, e.g. "a,b," gives a, b and an empty field.
        /// </summary>
        protected static IEnumerable<string> FromStringCSV(string csv)
        {
            // Null or empty text yields no fields, unlike two quotes, which yield one empty field.
            if (string.IsNullOrEmpty(csv))
            {
                yield break;
            }

            // Only the quote character is ever pushed, and only onto an empty stack, so a
            // non-empty stack just means the scanner is inside quotes.
            var infield = new Stack<char>();
            var output = new StringBuilder();
            for (var i = 0; i < csv.Length; i++)
            {
                switch (csv[i])
                {
                    case '"':
                        // inside a quoted field, a doubled quote is an escaped one: append it once and skip the next
                        if (infield.Any() && i + 1 < csv.Length && csv[i].Equals(csv[i + 1]))
                        {
                            output.Append(csv[i]);
                            i = i + 1;
                            break;
                        }

                        // begin/end quoted field
                        if (!infield.Any() || !infield.Peek().Equals(csv[i]))
                            infield.Push(csv[i]);
                        else
                            infield.Pop();

                        break;

                    case ',':
                        if (infield.Any() && infield.Peek().Equals('"'))
                        {
                            output.Append(csv[i]);
                        }
                        else
                        {
                            yield return output.ToString();
                            output = new StringBuilder();
                        }

                        break;

                    // CR and LF land here too, so line breaks stay in the current field and the
                    // whole text is read as a single record.
                    default:
                        output.Append(csv[i]);
                        break;
                }
            }

            yield return output.ToString();
        }
    }
}
