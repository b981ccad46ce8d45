/*
 * Holds one JSON node as a type tag plus an untyped payload: a string-keyed dictionary for
 * objects, a JsonValue array for arrays, and a string, double or bool otherwise. Callers read
 * through the typed accessors and indexers, which return null, NaN or false instead of throwing
 * when the tag does not match. Parsing is handed to JsonParser, and ToString writes the node and
 * all its children back out as JSON text recursively.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Galvira.Util
{
	//-----------------------------------------------------------------------------

	public class JsonValue
	{
		/// <summary>
		/// Stores the payload as given without checking it against nType, so the caller must pass a
		/// payload of the matching kind; the typed accessors cast by tag, and a mismatched pair
		/// throws InvalidCastException on first read.
		/// </summary>
		public JsonValue(JsonType nType, object aValue)
		{
			m_nType = nType;
			m_aValue = aValue;
		}

		/// <summary>
		/// Dates are kept as String values, so Type reports String and ValueAsDateTime converts the
		/// text back through JsonParser.
		/// </summary>
		public JsonValue(DateTime dt) : this(JsonType.String, JsonParser.DateTimeToString(dt, true)) { }

		/// <summary>
		/// Gives each tag an empty default: no members, zero elements, empty string, NaN or false.
		/// Null and any tag not listed leave the payload null.
		/// </summary>
		public JsonValue(JsonType nType)
		{
			m_nType = nType;

            switch (nType)
            {
                case JsonType.Object:
                    m_aValue = new Dictionary<string, JsonValue>();
                    break;

                case JsonType.Array:
                    m_aValue = new JsonValue[0];
                    break;

                case JsonType.String:
                    m_aValue = string.Empty;
                    break;

                case JsonType.Number:
                    m_aValue = double.NaN;
                    break;

                case JsonType.Boolean:
                    m_aValue = false;
                    break;
            }
        }


        public JsonType Type { get { return m_nType; } }

		public object Value { get { return m_aValue; } }

		/// <summary>
		/// A missing key and a non-object value both read as null, so a null result does not tell
		/// the two apart; the setter adds or replaces the member and does nothing on a non-object.
		/// </summary>
		public JsonValue this[string sName]
		{
			get
			{
				JsonValue oRep = null;

				IDictionary<string, JsonValue> oValueObject = ValueAsObject;
				if (oValueObject != null)
					oValueObject.TryGetValue(sName, out oRep);

				return oRep;
			}
			set
			{
				IDictionary<string, JsonValue> oValueObject = ValueAsObject;
				if (oValueObject != null)
					oValueObject[sName] = value;
			}
		}

		/// <summary>
		/// Out-of-range indexes read as null and writes to them are dropped; the array never grows,
		/// so appending means building a new array and passing it to the two-argument constructor.
		/// </summary>
		public JsonValue this[int nIndex]
		{
			get
			{
				JsonValue oRep = null;

				JsonValue[] oValueArray = ValueAsArray;
				if (oValueArray != null && nIndex >= 0 && nIndex < oValueArray.Length)
					oRep = oValueArray[nIndex];

				return oRep;
			}
			set
			{
				JsonValue[] oValueArray = ValueAsArray;
				if (oValueArray != null && nIndex >= 0 && nIndex < oValueArray.Length)
					oValueArray[nIndex] = value;
			}
		}

		public IDictionary<string, JsonValue> ValueAsObject
		{
			get
			{
				IDictionary<string, JsonValue> oValue = null;
				if (m_nType == JsonType.Object)
					oValue = (IDictionary<string, JsonValue>)m_aValue;
				return oValue;
			}
		}

		public JsonValue[] ValueAsArray
		{
			get
			{
				JsonValue[] oRep = null;
				if (m_nType == JsonType.Array)
					oRep = (JsonValue[])m_aValue;
				return oRep;
			}
		}

		/// <summary>
		/// Unlike the other accessors this does not check the tag, so a Number or Boolean yields
		/// its .NET text, e.g. true becomes "True".
		/// </summary>
		public string ValueAsString { get { return m_aValue.ToString(); } }

		public DateTime ValueAsDateTime { get { return JsonParser.StringToDateTime(m_aValue.ToString()); } }

		public double ValueAsNumber
		{
			get
			{
				double n = double.NaN;
				if (m_nType == JsonType.Number)
					n = (double)m_aValue;
				return n;
			}
		}

		public bool ValueAsBoolean
		{
			get
			{
				bool b = false;
				if (m_nType == JsonType.Boolean)
					b = (bool)m_aValue;
				return b;
			}
		}

		//-----------------------------------------------------------------------------

		public static JsonValue Parse(string sJson)
		{
			JsonParser oParser = new JsonParser(sJson);

			JsonValue oRep = oParser.Parse();

			oParser.SkipWhitespace();

			return oRep;
		}

		//-----------------------------------------------------------------------------

		public override string ToString()
		{
			// Output puts a space inside brackets and after each colon and comma, e.g. an object
			// with a=1 and b=[true] prints { "a": 1, "b": [ true ] }, and an empty array prints [
			// ] with two spaces inside.
			System.Text.StringBuilder oStr = new System.Text.StringBuilder();
			string sResult = null;

			switch (m_nType)
			{
                case JsonType.Null:
                    sResult = "null";
                    break;


                case JsonType.Object:
					IDictionary<string, JsonValue> oObject = ValueAsObject;

					bool bEntryAdded = false;

					oStr.Append("{ ");

					foreach (KeyValuePair<string, JsonValue> oEntry in oObject)
					{
						if (bEntryAdded)
							oStr.Append(", ");

						oStr.Append("\"");
						// Keys go through the same escaper as string values, so both are written
						// the same way.
						oStr.Append(Quatetec.Helper.WebHelper.JsonEscapeString(oEntry.Key));
						oStr.Append("\": ");
						oStr.Append(oEntry.Value.ToString());
						bEntryAdded = true;
					}

					oStr.Append(" }");

					sResult = oStr.ToString();
					break;


				case JsonType.Array:
					JsonValue[] oArray = ValueAsArray;

					oStr.Append("[ ");

					for (int n=0; n<oArray.Length; n++)
					{
						if (n > 0)
							oStr.Append(", ");

						oStr.Append(oArray[n].ToString());
					}

					oStr.Append(" ]");

					sResult = oStr.ToString();
					break;


				case JsonType.String:
					sResult = "\"" + Quatetec.Helper.WebHelper.JsonEscapeString(ValueAsString) + "\"";
					break;


				case JsonType.Number:
					// Invariant culture keeps the decimal separator a '.', e.g. 1.5 prints as 1.5
					// even where the local culture uses a comma.
					sResult = ValueAsNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
					break;


				case JsonType.Boolean:
					sResult = ValueAsBoolean ? "true" : "false";
					break;
			}

			return sResult;
		}

		//-----------------------------------------------------------------------------

		private JsonType m_nType;
		private object   m_aValue;
	}
}
