using Simple.ControlLibrary;
using Simple.FileFunctions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Simple.OCREdit
{
	/// <summary>
	/// Finds an index field's value in OCR text: by dictionary (one <see cref="DictionaryRule"/>
	/// a line, from a file or a database column) or by template, after the field's text fixes.
	/// </summary>
	public class OCRMatch
	{
		public string[] OCRDict = new string[0];
		public bool DictLoaded;

		/// <summary>
		/// Loads the dictionary. <paramref name="DictFile"/> is a text file (folder tokens are
		/// replaced against the job's path) or, when no such file exists, the column of the
		/// match table (or else the job's data table) that holds the values, read through ODBC
		/// from the match source (or else the job's data source). <paramref name="DictTable"/>
		/// and <paramref name="DictColumn"/>, when given, name the table and column instead.
		/// </summary>
		public void LoadDict(string DictFile, string DataSource, string MatchSource, string DataTable, string MatchTable,
			string DictTable, string DictColumn, string ConfigFilePath)
		{
			DictLoaded = false;
			OCRDict = new string[0];
			if (string.IsNullOrEmpty(DictFile) && string.IsNullOrEmpty(DictColumn))
				return;
			string FilePath = Folders.ReplaceDefaultSpecialFolders(DictFile, ConfigFilePath);
			IEnumerable<string> Values;
			if (!string.IsNullOrEmpty(FilePath) && File.Exists(FilePath))
				Values = File.ReadAllLines(FilePath);
			else
			{
				bool UseMatch = !string.IsNullOrEmpty(MatchSource);
				string Source = UseMatch ? MatchSource : DataSource;
				if (string.IsNullOrEmpty(Source))
					throw new FileNotFoundException("Dictionary file not found: " + FilePath, FilePath);
				string Table = !string.IsNullOrEmpty(DictTable) ? DictTable : (UseMatch ? MatchTable : DataTable);
				string Column = !string.IsNullOrEmpty(DictColumn) ? DictColumn : DictFile;
				Values = new ODBCHelper(Source, EConnectionType.Custom).GetColumnData(Table, Column);
			}
			OCRDict = Values.Where(v => !string.IsNullOrWhiteSpace(v)).ToArray();
			DictLoaded = true;
		}

		/// <summary>
		/// The value of the first dictionary rule found in the text, or with
		/// <paramref name="MatchAll"/> the values of every rule found, joined by
		/// <paramref name="Separator"/>. A <paramref name="FieldLength"/> above 0 cuts the
		/// result to that many characters. Empty when nothing is found.
		/// </summary>
		public string SearchDict(string Text, string Separator, double MaxErrors, string FieldLength, bool MatchAll, bool CaseSensitive)
		{
			if (string.IsNullOrEmpty(Separator))
				Separator = DictionaryRule.DefaultSeparator;
			List<string> Found = new List<string>();
			foreach (string Entry in OCRDict ?? new string[0])
			{
				string Value = SearchDictEntry(Text, Entry, CaseSensitive, MaxErrors, Separator);
				if (Value.Length == 0 || Found.Contains(Value))
					continue;
				Found.Add(Value);
				if (!MatchAll)
					break;
			}
			string Result = string.Join(Separator, Found);
			int Length;
			if (int.TryParse(FieldLength, out Length) && Length > 0 && Result.Length > Length)
				Result = Result.Substring(0, Length);
			return Result;
		}

		/// <summary>The entry's value when its rule is found in the text, else empty.</summary>
		public string SearchDictEntry(string Text, string Entry, bool CaseSensitive, double MaxErrors, string Separator = DictionaryRule.DefaultSeparator)
		{
			DictionaryRule Rule = DictionaryRule.Parse(Entry, Separator);
			return Rule.Matches(Text, CaseSensitive, MaxErrors) ? Rule.Value : string.Empty;
		}

		/// <summary>
		/// Applies a field's text fixes in order: the replacement pairs, the older replacement
		/// list (one <c>find=replace</c> pair a line), the case (1 upper, 2 lower, 3 title) and
		/// the strip (1 trims spaces at both ends, 2 removes every space, tab and line break).
		/// </summary>
		public static string OCRFixText(string Text, Dictionary<string, string> ReplaceText, int TextCase, int Strip, string Replace)
		{
			if (string.IsNullOrEmpty(Text))
				return string.Empty;
			StringBuilder Fixed = new StringBuilder(Text);
			foreach (KeyValuePair<string, string> Pair in ReplaceText ?? new Dictionary<string, string>())
				if (!string.IsNullOrEmpty(Pair.Key))
					Fixed.Replace(Pair.Key, Pair.Value ?? string.Empty);
			foreach (string Line in (Replace ?? string.Empty).Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
			{
				ReplacePair Pair = new ReplacePair(Line);
				if (!string.IsNullOrEmpty(Pair.findValue))
					Fixed.Replace(Pair.findValue, Pair.replaceValue ?? string.Empty);
			}
			string Result = Fixed.ToString();
			switch (TextCase)
			{
				case 1: Result = Result.ToUpper(); break;
				case 2: Result = Result.ToLower(); break;
				case 3: Result = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(Result.ToLower()); break;
			}
			switch (Strip)
			{
				case 1: Result = Result.Trim(); break;
				case 2: Result = Regex.Replace(Result, @"\s", string.Empty); break;
			}
			return Result;
		}

		/// <summary>Key/value templates (<c>%AWS%|Label|…</c>, <c>%LLM%|…</c>) are filled by a form engine, not searched.</summary>
		public static bool IsKeyValueTemplate(string Template)
		{
			return Template != null && (Template.StartsWith("%AWS%", StringComparison.OrdinalIgnoreCase)
				|| Template.StartsWith("%LLM%", StringComparison.OrdinalIgnoreCase));
		}

		// The named patterns a template may hold.
		private const string DayMonth = @"(\d{1,2}[/.-]\d{1,2}[/.-]";
		private const string MonthName = @"(Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Sept|Oct|Nov|Dec)[a-z]*\.?";
		private static readonly Dictionary<string, string> NamedPatterns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ "%DATE%", DayMonth + @"(\d{4}|\d{2})|" + MonthName + @"\s+\d{1,2},?\s+\d{4}|\d{1,2}\s+" + MonthName + @"\s+\d{4})" },
			{ "%DATE2%", DayMonth + @"\d{2})(?!\d)" },
			{ "%DATE4%", DayMonth + @"\d{4})" },
			{ "%SSN%", @"\d{3}-\d{2}-\d{4}" },
			{ "%MONEY%", @"\$\s?\d{1,3}(,\d{3})*(\.\d{2})?|(?<![\d.,])\d{1,3}(,\d{3})*\.\d{2}(?!\d)" },
			{ "%PHONEUS%", @"(\(\d{3}\)\s?|\d{3}[-. ])\d{3}[-. ]\d{4}" },
			{ "%EMAIL%", @"[\w.+-]+@[\w-]+(\.[\w-]+)+" }
		};

		/// <summary>
		/// The text a template finds. A template is alternatives split by
		/// <paramref name="Separator"/> ('|' when empty), tried in order; in each, '#' is a digit,
		/// 'A' a letter, 'X' a letter or digit, '*' any character but a space, '?' an optional
		/// one, '\' takes the next character as it is, a space any run of spaces, and
		/// %DATE%, %DATE2%, %DATE4%, %SSN%, %MONEY%, %PHONEUS% and %EMAIL% their kind of value.
		/// With <paramref name="UseRegex"/> the template is one regular expression.
		/// <paramref name="AllMatches"/> joins every match with the separator;
		/// <paramref name="LastMatch"/> takes the last match in the text instead of the first.
		/// </summary>
		public static string SearchTemplate(string Text, string Template, bool CaseSensitive, bool AllMatches, bool UseRegex,
			string Separator, bool LastMatch)
		{
			if (string.IsNullOrEmpty(Text) || string.IsNullOrEmpty(Template) || IsKeyValueTemplate(Template))
				return string.Empty;
			if (string.IsNullOrEmpty(Separator))
				Separator = "|";
			RegexOptions Options = CaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;
			string[] Patterns = UseRegex ? new string[] { Template }
				: Template.Split(new string[] { Separator }, StringSplitOptions.RemoveEmptyEntries).Select(TemplateRegex).ToArray();
			foreach (string Pattern in Patterns)
			{
				List<string> Found = Regex.Matches(Text, Pattern, Options).Cast<Match>()
					.Where(m => m.Length > 0).Select(m => m.Value).ToList();
				if (Found.Count == 0)
					continue;
				if (AllMatches)
					return string.Join(Separator, Found);
				return LastMatch ? Found[Found.Count - 1] : Found[0];
			}
			return string.Empty;
		}

		private static string TemplateRegex(string Template)
		{
			StringBuilder Pattern = new StringBuilder();
			for (int i = 0; i < Template.Length; i++)
			{
				char c = Template[i];
				string Named = c == '%' ? NamedPatterns.Keys.FirstOrDefault(k => string.Compare(Template, i, k, 0, k.Length, StringComparison.OrdinalIgnoreCase) == 0) : null;
				if (Named != null)
				{
					Pattern.Append("(" + NamedPatterns[Named] + ")");
					i += Named.Length - 1;
					continue;
				}
				switch (c)
				{
					case '#': Pattern.Append(@"\d"); break;
					case 'A': Pattern.Append(@"\p{L}"); break;
					case 'X': Pattern.Append(@"[\p{L}\d]"); break;
					case '*': Pattern.Append(@"\S"); break;
					case '?': Pattern.Append(@"\S?"); break;
					case ' ': Pattern.Append(@"\s+"); break;
					case '\\':
						if (i + 1 < Template.Length)
							Pattern.Append(Regex.Escape(Template[++i].ToString()));
						break;
					default: Pattern.Append(Regex.Escape(c.ToString())); break;
				}
			}
			return Pattern.ToString();
		}
	}
}
