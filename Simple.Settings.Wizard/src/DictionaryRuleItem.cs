using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using Simple.OCREdit;

namespace Simple.Settings.Wizard
{
    // One alternative or one exclusion within a rule: a set of phrases that
    // must all be present before the rule fires.
    public class DictionaryConditionItem : INotifyPropertyChanged
    {
        private readonly Action _edited;
        public event PropertyChangedEventHandler PropertyChanged;

        // The phrases are edited as plain text, one per line.
        private static readonly string[] LineBreaks = { "\r\n", "\n", "\r" };

        public DictionaryConditionItem(bool exclude, IEnumerable<string> phrases, Action edited)
        {
            Exclude = exclude;
            // Phrases are joined with the platform line break, and Phrases splits on any break
            // style again.
            _Text = string.Join(Environment.NewLine, phrases ?? Enumerable.Empty<string>());
            _edited = edited;
        }

        public bool Exclude { get; private set; }

        private string _Text;
        public string Text
        {
            get { return _Text; }
            set
            {
                value = value ?? string.Empty;
                if (_Text == value) { return; }
                _Text = value;
                Notify("Text");
                // Every real change of text tells the owning rule, which marks itself modified.
                if (_edited != null) { _edited(); }
            }
        }

        // The phrases the condition contains: the lines of Text that are not blank.
        public List<string> Phrases
        {
            get
            {
                // Blank lines are dropped, so a condition of only blank lines counts as having no
                // phrases.
                return _Text.Split(LineBreaks, StringSplitOptions.None)
                            .Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
            }
        }

        private bool _ShowOr;
        public bool ShowOr
        {
            get { return _ShowOr; }
            set { if (_ShowOr != value) { _ShowOr = value; Notify("ShowOr"); Notify("OrVisibility"); } }
        }

        /// <summary>
        /// Hidden, not Collapsed, keeps the space for the "or" label so the first condition lines
        /// up with the rest.
        /// </summary>
        public Visibility OrVisibility { get { return _ShowOr ? Visibility.Visible : Visibility.Hidden; } }

        void Notify(string property)
        {
            var handler = PropertyChanged;
            if (handler != null) { handler(this, new PropertyChangedEventArgs(property)); }
        }
    }

    // A single search rule, as shown in the list - one line of the dictionary file.
    // It is built from the text of the line, and the text is built back up when the
    // dictionary is needed, so the wording and spelling of any rule which is not touched
    // will never be rewritten.
    //
    // The [exclude] conditions have to follow every alternative a rule has. The conditions
    // are kept apart while they are being shown and only joined together again when the
    // rule is written back out.
    public class DictionaryRuleItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private readonly string _original;
        private bool _modified;

        public DictionaryRuleItem(string line)
        {
            _original = line ?? string.Empty;
            DictionaryRule rule = DictionaryRule.Parse(_original);

            _Value = rule.Value;
            Alternatives = new ObservableCollection<DictionaryConditionItem>(
                rule.Alternatives.Select(c => new DictionaryConditionItem(false, c.Phrases, OnEdited)));
            Exclusions = new ObservableCollection<DictionaryConditionItem>(
                rule.Exclusions.Select(c => new DictionaryConditionItem(true, c.Phrases, OnEdited)));

            Alternatives.CollectionChanged += OnConditionsChanged;
            Exclusions.CollectionChanged += OnConditionsChanged;
            UpdateOrLabels();

            // Taken from the raw line, since parsing has already split exclusions from
            // alternatives and lost their order.
            _exclusionOutOfPlace = ExclusionPrecedesAlternative(_original);
        }

        // A rule of the user's own.
        public static DictionaryRuleItem CreateNew()
        {
            // Marked modified at once so Text is formatted from the fields rather than the empty
            // original line.
            return new DictionaryRuleItem(string.Empty) { _modified = true };
        }

        private int _Number;
        public int Number
        {
            get { return _Number; }
            set { if (_Number != value) { _Number = value; Notify("Number"); } }
        }

        private string _Value;
        public string Value
        {
            get { return _Value; }
            set
            {
                value = value ?? string.Empty;
                if (_Value == value) { return; }
                _Value = value;
                Notify("Value");
                OnEdited();
            }
        }

        public ObservableCollection<DictionaryConditionItem> Alternatives { get; private set; }
        public ObservableCollection<DictionaryConditionItem> Exclusions { get; private set; }

        // The rule as it should be written out: the line exactly as it was read in,
        // unless something has been changed.
        public string Text
        {
            // An untouched rule returns its line unchanged; once edited it is rebuilt, with all
            // exclusions after all alternatives.
            get { return _modified ? ToRule().Format() : _original; }
        }

        // Adds a new alternative or a new exclusion and returns it.
        public DictionaryConditionItem AddCondition(bool exclude)
        {
            DictionaryConditionItem item = new DictionaryConditionItem(exclude, null, OnEdited);
            if (exclude) { Exclusions.Add(item); } else { Alternatives.Add(item); }
            return item;
        }

        public DictionaryRule ToRule()
        {
            DictionaryRule rule = new DictionaryRule { Value = _Value };
            // Alternatives are all added before any exclusion, which is the order the file
            // expects.
            foreach (DictionaryConditionItem c in Alternatives)
            {
                rule.Conditions.Add(new DictionaryCondition(false, c.Phrases));
            }
            foreach (DictionaryConditionItem c in Exclusions)
            {
                rule.Conditions.Add(new DictionaryCondition(true, c.Phrases));
            }
            return rule;
        }

        public bool SearchesValue
        {
            // True also when there are no alternatives at all; the rule then looks for the value
            // itself.
            get { return Alternatives.All(c => c.Phrases.Count == 0); }
        }

        public Visibility SearchesValueVisibility
        {
            get { return SearchesValue ? Visibility.Visible : Visibility.Collapsed; }
        }

        // A plain-language version of the rule, for the helper to read - for those
        // who would rather not work the symbols out. It is nothing to be edited.
        public string Summary
        {
            get
            {
                List<string> alternatives = Alternatives.Select(c => c.Phrases)
                                                        .Where(p => p.Count > 0)
                    .Select(p => string.Join(ToolTips.GetString("DictEditor_And"), p)).ToList();

                string summary = alternatives.Count == 0
                    ? ToolTips.GetString("DictEditor_ValueItself")
                    : string.Join(ToolTips.GetString("DictEditor_Or"), alternatives);

                // Each exclusion is appended as its own "not" clause after the alternatives.
                foreach (List<string> p in Exclusions.Select(c => c.Phrases).Where(p => p.Count > 0))
                {
                    summary += "   " + ToolTips.GetString("DictEditor_Not")
                             + string.Join(ToolTips.GetString("DictEditor_And"), p);
                }
                return summary;
            }
        }

        // Things that will make the delimiters misbehave when the rule is used.
        public List<string> Errors
        {
            get
            {
                List<string> problems = new List<string>();

                // A blank value is reported on its own; the pipe check only runs on a non-blank
                // value.
                if (string.IsNullOrWhiteSpace(_Value))
                {
                    problems.Add(ToolTips.GetString("DictEditor_ProblemNoValue"));
                }
                else if (_Value.IndexOf('|') >= 0)
                {
                    problems.Add(Format("DictEditor_ProblemValuePipe", _Value));
                }

                foreach (DictionaryConditionItem condition in Alternatives.Concat(Exclusions))
                {
                    List<string> phrases = condition.Phrases;
                    // The index is needed because only the first phrase of a condition is checked
                    // for a leading caret.
                    for (int i = 0; i < phrases.Count; i++)
                    {
                        string phrase = phrases[i];
                        if (phrase.IndexOf('|') >= 0)
                        {
                            problems.Add(Format("DictEditor_ProblemPipe", phrase));
                        }
                        if (phrase.Contains("&&"))
                        {
                            problems.Add(Format("DictEditor_ProblemAnd", phrase));
                        }
                        // Phrases never hold blank lines, so phrase[0] always exists here.
                        if (i == 0 && !condition.Exclude && phrase[0] == '^')
                        {
                            // The '^' is what marks a condition as an exclusion.
                            problems.Add(Format("DictEditor_ProblemCaret", phrase));
                        }
                    }
                }
                return problems;
            }
        }

        // Things worth noticing, but which will still work.
        public List<string> Warnings
        {
            get
            {
                List<string> problems = new List<string>();

                foreach (string phrase in Alternatives.Concat(Exclusions).SelectMany(c => c.Phrases))
                {
                    // For example " cat" is 4 long but trims to 3, so the leading space is
                    // flagged.
                    if (phrase.Trim().Length != phrase.Length)
                    {
                        problems.Add(Format("DictEditor_ProblemSpaces", phrase));
                    }
                    if (DictionaryRule.IsRegexPhrase(phrase))
                    {
                        problems.Add(DictionaryRule.IsValidRegex(phrase)
                            ? Format("DictEditor_ProblemRegex", phrase)
                            : Format("DictEditor_ProblemBadRegex", phrase));
                    }
                }

                // A rule read in with an exclusion written before one of its
                // alternatives, as long as it has not been changed since.
                if (!_modified && _exclusionOutOfPlace)
                {
                    problems.Add(ToolTips.GetString("DictEditor_ProblemOrder"));
                }
                return problems;
            }
        }

        public bool HasErrors { get { return Errors.Count > 0; } }

        public string Problems
        {
            get { return string.Join(Environment.NewLine, Errors.Concat(Warnings)); }
        }

        public Visibility ErrorVisibility
        {
            get { return HasErrors ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Visibility WarningVisibility
        {
            // Warnings are shown only when there are no errors, as the error marker takes
            // priority.
            get { return !HasErrors && Warnings.Count > 0 ? Visibility.Visible : Visibility.Collapsed; }
        }

        private readonly bool _exclusionOutOfPlace;

        void OnConditionsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            UpdateOrLabels();
            // Adding or removing a condition counts as an edit, the same as typing into one.
            OnEdited();
        }

        void UpdateOrLabels()
        {
            for (int i = 0; i < Alternatives.Count; i++) { Alternatives[i].ShowOr = i > 0; }
            for (int i = 0; i < Exclusions.Count; i++) { Exclusions[i].ShowOr = i > 0; }
        }

        /// <summary>
        /// Every derived property is raised, since any edit can change the text, summary and
        /// problems.
        /// </summary>
        void OnEdited()
        {
            _modified = true;
            Notify("Text");
            Notify("Summary");
            Notify("SearchesValue");
            Notify("SearchesValueVisibility");
            Notify("Problems");
            Notify("HasErrors");
            Notify("ErrorVisibility");
            Notify("WarningVisibility");
        }

        static bool ExclusionPrecedesAlternative(string line)
        {
            // Section 0 is skipped, as it comes before the first pipe. For "v|a|^x|b", the section
            // "b" follows "^x", so the result is true.
            string[] sections = line.Split('|');
            bool seenExclusion = false;
            for (int i = 1; i < sections.Length; i++)
            {
                // Empty sections, as from "||", are neither alternatives nor exclusions.
                if (sections[i].Length == 0) { continue; }
                if (sections[i][0] == '^') { seenExclusion = true; }
                else if (seenExclusion) { return true; }
            }
            return false;
        }

        static string Format(string key, string phrase)
        {
            return string.Format(CultureInfo.CurrentCulture, ToolTips.GetString(key), phrase);
        }

        void Notify(string property)
        {
            var handler = PropertyChanged;
            if (handler != null) { handler(this, new PropertyChangedEventArgs(property)); }
        }
    }
}
