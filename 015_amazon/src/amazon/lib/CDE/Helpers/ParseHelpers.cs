// Helpers.ParseHelpers as the Asite client (CDE/Asite.*.cs) calls it: the XML answers of the Asite
// API read into their schema classes; an answer that carries an error becomes an
// AsiteResponceException, which the callers catch and hand to Asite.ParseError.
using System;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;

namespace amazon.lib.CDE.Helpers
{
	public static class ParseHelpers
	{
		public static T ParseXML<T>(string xml)
		{
			using (var reader = new StringReader(xml))
				return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
		}

		public static asiteDataList ParseAsiteResponceXML(string response)
		{
			var info = ParseXML<asiteDataList>(response);
			if (info.errorCode != 0 || !string.IsNullOrEmpty(info.errorMessage))
				throw new AsiteResponceException(info.errorCode, info.MakeErrorMessage());
			return info;
		}

		// the date as the answer gives it (no conversion to UTC)
		public static bool TryParseDate(string value, out DateTime dt)
		{
			return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt);
		}
	}
}
