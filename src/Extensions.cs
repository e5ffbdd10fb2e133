using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.Data;

// Need .NET Framework 3.5 for System.Linq

namespace XlsToCsv
{
	public static class Extensions
	{
		/// <summary>
		/// Transform a string into a hex string with 0x1234,0x4567 ... style
		/// </summary>
		/// <param name="str">String to transform into a hex string with 0x1234,0x4567 ... style</param>
		/// <returns>Hexstyle string</returns>
		public static string AsHEXDump(this string str)
		{
			return AsHEXDump(str.ToCharArray());
		}


		/// <summary>
		/// Transform a string into a hex string with 0x1234,0x4567 ... style
		/// </summary>
		/// <param name="chars">String to transform into a hex string with 0x1234,0x4567 ... style as char array</param>
		/// <returns>Hexstyle string</returns>
		public static string AsHEXDump(this char[] chars)
		{
			StringBuilder result = new StringBuilder();

			for (int i = 0; i < chars.Length; i++)
			{
				int charCode = chars[i];
				if (i != 0 && (i % 16) == 0)
				{
					result.Append("\r\n");
				}
				// A comma goes before every item except the first on each line, so lines never
				// start with a comma.
				if (i % 16 > 0)
				{
					result.Append(',');
				}
				result.AppendFormat("0x{0:X4}", charCode);
			}

			return result.ToString();
		}


		// Source: http://stackoverflow.com/a/4932363
		/// <summary>
		/// Get value of XmlNode attribute, if attribute not found posible to specify defaultValue
		/// </summary>
		/// <param name="attributes">XmlAttributeCollection containing attributes</param>
		/// <param name="attributeName">Name of attribute to get value from</param>
		/// <param name="defaultValue">Default value when nothing found</param>
		/// <returns>Value of attribute</returns>
		public static string GetValueOrDefault(this XmlAttributeCollection attributes, string attributeName, string defaultValue)
		{
			// Compares by exact, case-sensitive Name and returns the first match.
			var attribute = attributes.OfType<XmlAttribute>().FirstOrDefault(atr => atr.Name == attributeName);
			return attribute != null ? attribute.Value : defaultValue;
		}

		// C# extension method to see whether every row of
		// a datatable is empty.
		public static bool IsEmpty(this DataTable datatable)
		{
			foreach (DataRow row in datatable.Rows)
			{
				foreach (DataColumn column in datatable.Columns)
				{
					object item = row[column];
					if (item != null)
					{
						string strItem = item.ToString();
						if (strItem != null && strItem != string.Empty)
						{
							return false;
						}
					}
				}
			}
			return true;
		}




	}
}
