using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace Simple.FileFunctions
{
	/// <summary>
	/// String helpers shared by the Simple.* parts.
	/// </summary>
	public static class Strings
	{
		/// <summary>
		/// Replaces the date and time tokens of a file or folder name with the current local time:
		/// %TODAY% (yyyy-MM-dd), %NOW% (yyyy-MM-dd_HH-mm-ss), %YEAR%, %MONTH%, %DAY%, %HOUR%,
		/// %MINUTE% and %SECOND%. Tokens are matched without regard to case; other text is kept.
		/// </summary>
		public static string ReplaceDateTokens(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				return text;
			}

			DateTime now = DateTime.Now;

			return Regex.Replace(text, "%(TODAY|NOW|YEAR|MONTH|DAY|HOUR|MINUTE|SECOND)%", m =>
			{
				switch (m.Groups[1].Value.ToUpperInvariant())
				{
					case "TODAY": return now.ToString("yyyy-MM-dd");
					case "NOW": return now.ToString("yyyy-MM-dd_HH-mm-ss");
					case "YEAR": return now.ToString("yyyy");
					case "MONTH": return now.ToString("MM");
					case "DAY": return now.ToString("dd");
					case "HOUR": return now.ToString("HH");
					case "MINUTE": return now.ToString("mm");
					default: return now.ToString("ss");
				}
			}, RegexOptions.IgnoreCase);
		}

		/// <summary>
		/// The current local time of day with milliseconds, <c>HH:mm:ss.fff</c> (12 characters).
		/// </summary>
		public static string TimeMS()
		{
			return DateTime.Now.ToString("HH:mm:ss.fff");
		}

		/// <summary>Milliseconds as seconds with two decimals, e.g. "1.25" for 1250.</summary>
		public static string ConvertMSToSeconds(long milliseconds)
		{
			return (milliseconds / 1000.0).ToString("0.00");
		}

		/// <summary>VB's CInt: the whole number a value holds, or <paramref name="defaultValue"/> when it holds none.</summary>
		public static int CInt(object value, int defaultValue)
		{
			int result;
			double real;
			string text = value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
			if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out result)) return result;
			if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out real)) return (int)Math.Round(real);
			return defaultValue;
		}

		/// <summary>VB's CBool for stored settings: "True"/"False" by name, a number by being other than 0; anything else is false.</summary>
		public static bool CBool(string value)
		{
			bool flag;
			double number;
			string text = value == null ? string.Empty : value.Trim();
			if (bool.TryParse(text, out flag)) return flag;
			return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) && number != 0;
		}

		/// <summary>True when the text is non-empty Base64 (the form <see cref="EncryptionUtility"/> stores).</summary>
		public static bool IsBase64String(this string value)
		{
			if (string.IsNullOrEmpty(value) || value.Length % 4 != 0) return false;
			try
			{
				Convert.FromBase64String(value);
				return true;
			}
			catch (FormatException)
			{
				return false;
			}
		}

		/// <summary>Replaces <paramref name="find"/> in <paramref name="text"/>, optionally ignoring case, every occurrence or only the first.</summary>
		public static string Replace(string text, string find, string replacement, bool ignoreCase, bool all)
		{
			if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(find)) return text;
			Regex pattern = new Regex(Regex.Escape(find), ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
			return pattern.Replace(text, m => replacement ?? string.Empty, all ? -1 : 1);
		}

		/// <summary>Joins <paramref name="add"/> to <paramref name="value"/> with <paramref name="separator"/> between; an empty part adds no separator.</summary>
		public static string StringAdd(this string value, string add, string separator)
		{
			if (string.IsNullOrEmpty(add)) return value ?? string.Empty;
			return string.IsNullOrEmpty(value) ? add : value + separator + add;
		}

		/// <summary>
		/// The given strings as an array, e.g. one file name handed to a method that takes a list.
		/// </summary>
		public static string[] StringArray(params string[] values)
		{
			return values;
		}

		/// <summary>
		/// Replaces character codes written as %NN% with the character itself, e.g. the page break
		/// setting "%12%" becomes a form feed. Other text is kept.
		/// </summary>
		public static string ReplaceAscii(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				return text;
			}

			return Regex.Replace(text, "%([0-9]{1,3})%", m =>
			{
				int code = int.Parse(m.Groups[1].Value);
				return code < 256 ? ((char)code).ToString() : m.Value;
			});
		}

		/// <summary>
		/// Adds a key and value to a table; an existing key keeps its value unless
		/// <paramref name="overwrite"/> is set. A missing table is created. True when the value was stored.
		/// </summary>
		public static bool TryAdd(ref Dictionary<string, string> table, string key, string value, bool overwrite)
		{
			if (table == null)
			{
				table = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
			}

			if (key == null)
			{
				return false;
			}

			if (table.ContainsKey(key) && !overwrite)
			{
				return false;
			}

			table[key] = value;
			return true;
		}

		/// <summary>
		/// Joins <paramref name="addition"/> to <paramref name="text"/> with the separator between
		/// them; an empty text gives the addition alone.
		/// </summary>
		public static string Append(string text, string separator, string addition)
		{
			if (string.IsNullOrEmpty(text))
			{
				return addition;
			}

			return text + separator + addition;
		}

		/// <summary>
		/// Pads a number with leading zeros to <paramref name="length"/> characters, e.g. "7" to "007".
		/// </summary>
		public static string L0Pad(this string text, int length)
		{
			return (text ?? string.Empty).PadLeft(length, '0');
		}

		/// <summary>
		/// The message of an exception followed by those of its inner exceptions, joined with
		/// <paramref name="separator"/>.
		/// </summary>
		public static string ExMessage(this Exception ex, string separator)
		{
			StringBuilder text = new StringBuilder();

			for (Exception e = ex; e != null; e = e.InnerException)
			{
				if (text.Length > 0)
				{
					text.Append(separator);
				}

				text.Append(e.Message);
			}

			return text.ToString();
		}

		/// <summary>
		/// The names written between a pair of delimiters, e.g. "ImageWidth" and "DateCreated" in
		/// "%ImageWidth% x %DateCreated%" for the delimiter "%". Each name is listed once.
		/// </summary>
		public static List<string> GetFixedKeywords(this string text, string delimiter)
		{
			List<string> keywords = new List<string>();

			if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(delimiter))
			{
				return keywords;
			}

			string d = Regex.Escape(delimiter);

			foreach (Match m in Regex.Matches(text, d + "([^" + d + @"\r\n]+)" + d))
			{
				if (!keywords.Contains(m.Groups[1].Value))
				{
					keywords.Add(m.Groups[1].Value);
				}
			}

			return keywords;
		}

		/// <summary>
		/// The text as a read-only <see cref="SecureString"/>; null or empty text gives an empty one.
		/// </summary>
		public static SecureString ToSecureString(this string text)
		{
			SecureString secure = new SecureString();

			foreach (char c in text ?? string.Empty)
			{
				secure.AppendChar(c);
			}

			secure.MakeReadOnly();
			return secure;
		}

		/// <summary>
		/// A connection string fit for a log: the value of each password part (Pwd, Password) is
		/// replaced by ***. <paramref name="separator"/> divides the parts.
		/// </summary>
		public static string RemovePassword(string connectionString, string separator)
		{
			if (string.IsNullOrEmpty(connectionString)) return connectionString ?? string.Empty;
			string[] parts = connectionString.Split(new[] { separator }, StringSplitOptions.None);
			for (int i = 0; i < parts.Length; i++)
			{
				int equals = parts[i].IndexOf('=');
				string key = equals < 0 ? string.Empty : parts[i].Substring(0, equals).Trim();
				if (key.Equals("pwd", StringComparison.OrdinalIgnoreCase) || key.Equals("password", StringComparison.OrdinalIgnoreCase))
					parts[i] = parts[i].Substring(0, equals + 1) + "***";
			}
			return string.Join(separator, parts);
		}
	}
}

namespace UtilityFunctions
{
	/// <summary>
	/// VB-style tests and conversions of text, as extension methods.
	/// </summary>
	public static class StringExtensions
	{
		/// <summary>True when the text holds a number (VB's IsNumeric); null and empty are not numbers.</summary>
		public static bool IsNumeric(this string value)
		{
			double number;
			return !string.IsNullOrWhiteSpace(value) && double.TryParse(value.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number);
		}

		/// <summary>The whole number the text holds (VB's CInt); 0 when it holds none.</summary>
		public static int CInt(this string value)
		{
			return Simple.FileFunctions.Strings.CInt(value, 0);
		}
	}
}
