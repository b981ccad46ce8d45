using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Galvira.Util
{
	//-----------------------------------------------------------------------------

	/// <summary>
	/// Reads JSON text (RFC 8259) into JsonValue trees: an object holds a
	/// Dictionary&lt;string, JsonValue&gt;, an array a JsonValue[], a string a string, a number a
	/// double, true/false a bool, null a null value. Malformed text throws a FormatException.
	/// </summary>
	public class JsonParser
	{
		public JsonParser(string sJson)
		{
			m_sJson = sJson ?? "";
			m_nPos = 0;
		}

		/// <summary>
		/// Reads the next value (leading whitespace is skipped). Text after it is left unread.
		/// </summary>
		public JsonValue Parse()
		{
			SkipWhitespace();
			if (m_nPos >= m_sJson.Length)
				throw _Error("unexpected end of text");

			char c = m_sJson[m_nPos];
			switch (c)
			{
				case '{':
					return _ParseObject();

				case '[':
					return _ParseArray();

				case '"':
					return new JsonValue(JsonType.String, _ParseString());

				case 't':
					_Expect("true");
					return new JsonValue(JsonType.Boolean, true);

				case 'f':
					_Expect("false");
					return new JsonValue(JsonType.Boolean, false);

				case 'n':
					_Expect("null");
					return new JsonValue(JsonType.Null, null);

				default:
					if (c == '-' || (c >= '0' && c <= '9'))
						return new JsonValue(JsonType.Number, _ParseNumber());
					throw _Error("unexpected character '" + c + "'");
			}
		}

		public void SkipWhitespace()
		{
			while (m_nPos < m_sJson.Length)
			{
				char c = m_sJson[m_nPos];
				if (c != ' ' && c != '\t' && c != '\n' && c != '\r' && c != '\uFEFF')
					break;
				m_nPos++;
			}
		}

		//-----------------------------------------------------------------------------

		/// <summary>
		/// ISO 8601 in UTC: "2012-07-11T12:00:00.000Z", or "2012-07-11T12:00:00Z" without
		/// milliseconds. A local time is converted to UTC; an unspecified one is taken as UTC.
		/// </summary>
		public static string DateTimeToString(DateTime dt, bool fMilliseconds)
		{
			return TimeHelper.ToUtc(dt).ToString(fMilliseconds ? "yyyy-MM-dd'T'HH:mm:ss.fff'Z'" : "yyyy-MM-dd'T'HH:mm:ss'Z'",
				CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Reads an ISO 8601 date and time (with or without fraction and zone; no zone means UTC)
		/// and returns it in UTC.
		/// </summary>
		public static DateTime StringToDateTime(string s)
		{
			return DateTime.Parse(s, CultureInfo.InvariantCulture,
				DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
		}

		//-----------------------------------------------------------------------------

		private JsonValue _ParseObject()
		{
			Dictionary<string, JsonValue> aObject = new Dictionary<string, JsonValue>();
			m_nPos++; // '{'

			SkipWhitespace();
			if (_TryConsume('}'))
				return new JsonValue(JsonType.Object, aObject);

			while (true)
			{
				SkipWhitespace();
				if (m_nPos >= m_sJson.Length || m_sJson[m_nPos] != '"')
					throw _Error("member name expected");
				string sName = _ParseString();

				SkipWhitespace();
				if (!_TryConsume(':'))
					throw _Error("':' expected");

				// A repeated name keeps the last value.
				aObject[sName] = Parse();

				SkipWhitespace();
				if (_TryConsume(','))
					continue;
				if (_TryConsume('}'))
					return new JsonValue(JsonType.Object, aObject);
				throw _Error("',' or '}' expected");
			}
		}

		private JsonValue _ParseArray()
		{
			List<JsonValue> aItems = new List<JsonValue>();
			m_nPos++; // '['

			SkipWhitespace();
			if (_TryConsume(']'))
				return new JsonValue(JsonType.Array, aItems.ToArray());

			while (true)
			{
				aItems.Add(Parse());

				SkipWhitespace();
				if (_TryConsume(','))
					continue;
				if (_TryConsume(']'))
					return new JsonValue(JsonType.Array, aItems.ToArray());
				throw _Error("',' or ']' expected");
			}
		}

		private string _ParseString()
		{
			StringBuilder sb = new StringBuilder();
			m_nPos++; // opening '"'

			while (true)
			{
				if (m_nPos >= m_sJson.Length)
					throw _Error("unterminated string");

				char c = m_sJson[m_nPos++];
				if (c == '"')
					return sb.ToString();

				if (c != '\\')
				{
					if (c < ' ')
						throw _Error("control character in string");
					sb.Append(c);
					continue;
				}

				if (m_nPos >= m_sJson.Length)
					throw _Error("unterminated string");

				char e = m_sJson[m_nPos++];
				switch (e)
				{
					case '"': sb.Append('"'); break;
					case '\\': sb.Append('\\'); break;
					case '/': sb.Append('/'); break;
					case 'b': sb.Append('\b'); break;
					case 'f': sb.Append('\f'); break;
					case 'n': sb.Append('\n'); break;
					case 'r': sb.Append('\r'); break;
					case 't': sb.Append('\t'); break;
					case 'u':
						// Surrogate pairs come as two \u escapes and join up in the builder.
						if (m_nPos + 4 > m_sJson.Length ||
							!int.TryParse(m_sJson.Substring(m_nPos, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int nCode))
							throw _Error("bad \\u escape");
						sb.Append((char)nCode);
						m_nPos += 4;
						break;
					default:
						throw _Error("bad escape '\\" + e + "'");
				}
			}
		}

		private double _ParseNumber()
		{
			int nStart = m_nPos;

			if (m_sJson[m_nPos] == '-')
				m_nPos++;
			if (!_SkipDigits())
				throw _Error("digit expected");
			if (m_nPos < m_sJson.Length && m_sJson[m_nPos] == '.')
			{
				m_nPos++;
				if (!_SkipDigits())
					throw _Error("digit expected after '.'");
			}
			if (m_nPos < m_sJson.Length && (m_sJson[m_nPos] == 'e' || m_sJson[m_nPos] == 'E'))
			{
				m_nPos++;
				if (m_nPos < m_sJson.Length && (m_sJson[m_nPos] == '+' || m_sJson[m_nPos] == '-'))
					m_nPos++;
				if (!_SkipDigits())
					throw _Error("digit expected in exponent");
			}

			return double.Parse(m_sJson.Substring(nStart, m_nPos - nStart), NumberStyles.Float, CultureInfo.InvariantCulture);
		}

		private bool _SkipDigits()
		{
			int nStart = m_nPos;
			while (m_nPos < m_sJson.Length && m_sJson[m_nPos] >= '0' && m_sJson[m_nPos] <= '9')
				m_nPos++;
			return m_nPos > nStart;
		}

		private void _Expect(string sWord)
		{
			if (string.CompareOrdinal(m_sJson, m_nPos, sWord, 0, sWord.Length) != 0)
				throw _Error("'" + sWord + "' expected");
			m_nPos += sWord.Length;
		}

		private bool _TryConsume(char c)
		{
			if (m_nPos < m_sJson.Length && m_sJson[m_nPos] == c)
			{
				m_nPos++;
				return true;
			}
			return false;
		}

		private FormatException _Error(string sMessage)
		{
			return new FormatException("JSON: " + sMessage + " at position " + m_nPos);
		}

		//-----------------------------------------------------------------------------

		private string m_sJson;
		private int m_nPos;
	}
}
