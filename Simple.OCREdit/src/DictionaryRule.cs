using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Simple.OCREdit
{
	/// <summary>
	/// One line of a dictionary: the value to return, then the conditions that find it, each
	/// after a separator. <c>Value|phrase&amp;&amp;phrase|phrase|^phrase</c>: the value is
	/// found when all phrases of any one alternative are in the text and all phrases of no
	/// exclusion (a section starting with '^') are. A rule without alternatives looks for its
	/// value itself. A phrase written as <c>/pattern/</c> is a regular expression.
	/// </summary>
	public class DictionaryRule
	{
		public const string DefaultSeparator = "|";
		private const string PhraseSeparator = "&&";
		private const char ExcludeMark = '^';

		public string Value = string.Empty;
		public List<DictionaryCondition> Conditions = new List<DictionaryCondition>();

		public IEnumerable<DictionaryCondition> Alternatives
		{
			get { return Conditions.Where(c => !c.Exclude); }
		}
		public IEnumerable<DictionaryCondition> Exclusions
		{
			get { return Conditions.Where(c => c.Exclude); }
		}

		public static DictionaryRule Parse(string line, string separator = DefaultSeparator)
		{
			DictionaryRule rule = new DictionaryRule();
			string[] sections = (line ?? string.Empty).Split(new string[] { separator }, StringSplitOptions.None);
			rule.Value = sections[0];
			for (int i = 1; i < sections.Length; i++)
			{
				string section = sections[i];
				if (section.Length == 0)
					continue;
				bool exclude = section[0] == ExcludeMark;
				if (exclude)
					section = section.Substring(1);
				rule.Conditions.Add(new DictionaryCondition(exclude, section.Split(new string[] { PhraseSeparator }, StringSplitOptions.None)));
			}
			return rule;
		}

		/// <summary>The rule as a dictionary line: alternatives first, then exclusions.</summary>
		public string Format()
		{
			string line = Value;
			foreach (DictionaryCondition c in Alternatives.Concat(Exclusions))
			{
				if (c.Phrases.Count == 0)
					continue;
				line += DefaultSeparator + (c.Exclude ? ExcludeMark.ToString() : string.Empty) + string.Join(PhraseSeparator, c.Phrases);
			}
			return line;
		}

		/// <summary>
		/// Whether the rule finds its value in the text. A phrase may differ from the text by
		/// up to <paramref name="maxErrors"/> characters, or by that share of its length when
		/// below 1.
		/// </summary>
		public bool Matches(string text, bool caseSensitive, double maxErrors)
		{
			if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(Value))
				return false;
			List<DictionaryCondition> alternatives = Alternatives.Where(c => c.Phrases.Count > 0).ToList();
			bool found = alternatives.Count == 0
				? Contains(text, Value, caseSensitive, maxErrors)
				: alternatives.Any(c => c.Phrases.All(p => Contains(text, p, caseSensitive, maxErrors)));
			return found && !Exclusions.Any(c => c.Phrases.Count > 0 && c.Phrases.All(p => Contains(text, p, caseSensitive, maxErrors)));
		}

		public static bool IsRegexPhrase(string phrase)
		{
			return phrase != null && phrase.Length > 2 && phrase[0] == '/' && phrase[phrase.Length - 1] == '/';
		}

		public static bool IsValidRegex(string phrase)
		{
			try
			{
				new Regex(RegexOf(phrase));
				return true;
			}
			catch (ArgumentException)
			{
				return false;
			}
		}

		private static string RegexOf(string phrase)
		{
			return phrase.Substring(1, phrase.Length - 2);
		}

		private static bool Contains(string text, string phrase, bool caseSensitive, double maxErrors)
		{
			if (IsRegexPhrase(phrase))
			{
				// A bad pattern finds nothing; the editor reports it.
				if (!IsValidRegex(phrase))
					return false;
				return Regex.IsMatch(text, RegexOf(phrase), caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
			}
			if (!caseSensitive)
			{
				text = text.ToLowerInvariant();
				phrase = phrase.ToLowerInvariant();
			}
			int allowed = maxErrors < 1 ? (int)Math.Floor(maxErrors * phrase.Length) : (int)maxErrors;
			return Distance(text, phrase) <= allowed;
		}

		/// <summary>
		/// The fewest character edits that make the phrase appear somewhere in the text.
		/// </summary>
		private static int Distance(string text, string phrase)
		{
			if (phrase.Length == 0)
				return 0;
			// Edit distance of the phrase against the text, where the match may start anywhere.
			int[] previous = new int[phrase.Length + 1];
			int[] current = new int[phrase.Length + 1];
			for (int j = 0; j <= phrase.Length; j++)
				previous[j] = j;
			int best = previous[phrase.Length];
			foreach (char c in text)
			{
				current[0] = 0;
				for (int j = 1; j <= phrase.Length; j++)
				{
					int cost = phrase[j - 1] == c ? 0 : 1;
					current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
				}
				best = Math.Min(best, current[phrase.Length]);
				int[] swap = previous; previous = current; current = swap;
			}
			return best;
		}
	}

	/// <summary>
	/// One alternative or exclusion of a <see cref="DictionaryRule"/>: phrases that must all be
	/// in the text.
	/// </summary>
	public class DictionaryCondition
	{
		public readonly bool Exclude;
		public readonly List<string> Phrases;

		public DictionaryCondition(bool exclude, IEnumerable<string> phrases)
		{
			Exclude = exclude;
			Phrases = (phrases ?? Enumerable.Empty<string>()).Where(p => !string.IsNullOrEmpty(p)).ToList();
		}
	}
}
