using System;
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
	}
}
