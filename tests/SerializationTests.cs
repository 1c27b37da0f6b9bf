/*
 * Checks the CSV type on parsing, on writing with quotes, and on its conversions to string and
 * from a dictionary, then the KeyValue helpers on "a=1&b=2" strings.
 */
using Korero.Serialization;

using System.Collections.Generic;

using Xunit;

namespace Korero.Tests
{
	public class SerializationTests
	{
		static KeyValuePair<string, string> Pair(string key, string value) => new KeyValuePair<string, string>(key, value);

		[Fact]
		public void CsvParsesQuotedFieldsCommasAndDoubledQuotes()
		{
			// The trailing comma yields a last empty field, and a doubled quote inside quotes
			// reads as one quote.
			var csv = new CSV("a,\"b,c\",\"say \"\"hi\"\"\",");

			Assert.Equal(new[] { "a", "b,c", "say \"hi\"", "" }, csv.ToArray());
			// Two quotes alone are an empty field; four quotes are one quote character.
			Assert.Equal(new[] { "", "\"" }, new CSV("\"\",\"\"\"\"").ToArray());
		}

		[Fact]
		public void CsvWritesFieldsQuotingThoseThatNeedIt()
		{
			// Converts to string implicitly: a null field is written empty, and fields with a
			// space or quote are quoted, quotes doubled.
			string text = new CSV(new[] { "a", "b c", "x\"y", null });

			Assert.Equal("a,\"b c\",\"x\"\"y\",", text);
			Assert.Equal(new[] { "a,b" }, new CSV(new[] { "a,b" }).ToArray());
			Assert.Equal(new[] { "" }, new CSV(new string[] { null }).ToArray());
		}

		[Fact]
		public void CsvFromADictionaryPairsBackThroughToKeyValue()
		{
			// Keys and values alternate in insertion order; "Jane Doe" gets quotes for its space.
			CSV csv = new Dictionary<string, string> { ["name"] = "Jane Doe", ["mood"] = "ok" };

			Assert.Equal("name,\"Jane Doe\",mood,ok", csv.ToString());
			Assert.Equal(new[] { Pair("name", "Jane Doe"), Pair("mood", "ok") }, csv.ToKeyValue());
		}

		[Fact]
		public void ToKeyValueSkipsEmptyKeysAndStopsAtAnOddField()
		{
			// The empty key and its "2" are skipped, and "b" has no value, so only a=1 is left.
			var csv = new CSV(new[] { "a", "1", "", "2", "b" });

			Assert.Equal(new[] { Pair("a", "1") }, csv.ToKeyValue());
		}

		[Fact]
		public void KeyValueGetsSetsAndDeletesIgnoringMalformedSegments()
		{
			var data = "a=1&b=2&bad&a=3";

			Assert.Equal("1", KeyValue.Get("a", data));
			Assert.Null(KeyValue.Get("c", data));
			// Set drops every "a" and the malformed segment and appends the new pair last.
			Assert.Equal("b=2&a=9", KeyValue.Set("a", "9", data));
			Assert.Equal("a=1&a=3", KeyValue.Delete("b", data));
		}

		[Fact]
		public void KeyValueDecodeKeepsTheFirstValueAndEncodeJoinsThePairs()
		{
			// The first "a" wins over the later one, and "bad", which has no "=", is dropped.
			var pairs = KeyValue.Decode("a=1&b=2&a=3&bad");

			Assert.Equal(new[] { Pair("a", "1"), Pair("b", "2") }, pairs);
			Assert.Equal("a=1&b=2", KeyValue.Encode(pairs));
		}
	}
}
