/*
 * Checks the JSON value type and the query-string helpers that the cloud jobs use to read and
 * build their data. The tests cover empty and missing values, a text round trip under a culture
 * with a decimal comma, and keeping a value's '=' signs when a query string is split.
 */
using System.Globalization;
using Galvira.Util;
using Quatetec.Helper;
using Xunit;

namespace Security.Tests
{
    /// <summary>The JSON and web helpers under the cloud jobs.</summary>
    public class JsonAndWebRulesTests
    {
        [Fact]
        public void AJsonArrayMadeEmptyAndAMissingMemberReadAsNothing()
        {
            JsonValue array = new JsonValue(JsonType.Array);
            Assert.Empty(array.ValueAsArray);
            Assert.Null(array[0]);
            // An empty array writes as brackets with two spaces between them.
            Assert.Equal("[  ]", array.ToString());

            JsonValue file = JsonValue.Parse("{ \"name\": \"Private.spm\" }");
            // A member the object lacks reads as null instead of throwing.
            Assert.Null(file["size"]);
        }

        [Fact]
        public void JsonTextWrittenInAnyLocaleReadsBackTheSame()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // de-DE writes 1.5 as "1,5", so a passing round trip shows that numbers are written
            // and read without the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                JsonValue value = new JsonValue(JsonType.Object);
                // The key and value hold quotes, a backslash and a newline, which the writer must
                // escape and the parser must restore exactly.
                value["Anna \"A\""] = new JsonValue(JsonType.String, "C:\\Keys\n\"Private\"");
                value["size"] = new JsonValue(JsonType.Number, 1.5);

                JsonValue read = JsonValue.Parse(value.ToString());
                Assert.Equal("C:\\Keys\n\"Private\"", read["Anna \"A\""].ValueAsString);
                Assert.Equal(1.5, read["size"].ValueAsNumber);
            }
            finally
            {
                // Restored in finally so that a failed assertion cannot leave later tests running
                // under de-DE.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void AQueryValueKeepsItsEqualsSigns()
        {
            string url = "https://localhost/oauth2redirect#access_token=YWJj%2Bw==&token_type=bearer";
            // %2B must decode to '+', and the trailing "==" must stay in the value instead of
            // starting a new key; the fragment after '#' is passed without its '#'.
            Assert.Equal("YWJj+w==", WebHelper.ParseQueryStringDictionary(url.Substring(url.IndexOf('#') + 1))["access_token"]);
            // The second helper accepts a leading '?' and gives the same value.
            Assert.Equal("YWJj+w==", WebHelper.ParseQueryString("?access_token=YWJj%2Bw==")["access_token"]);
        }
    }
}
