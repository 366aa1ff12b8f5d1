/*
 * Edits a list of dictionary rule lines in two views: an editable rule list and a plain-text tab.
 * The incoming strings become DictionaryRuleItem objects in Rules, and Lines turns them back into
 * strings. Opening the text tab writes Lines into FullText and records that snapshot in
 * _textShown. Leaving the tab, running Test or pressing OK calls ApplyTextTab, which rebuilds
 * Rules only when the text was edited. Test runs OCRMatch against the sample text and names the
 * first rule that matches. OK checks each rule for errors, then hands Lines to the commit
 * callback, which can keep the dialog open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Simple.FileFunctions;
using Simple.OCREdit;

namespace Simple.Settings.Wizard
{
	public partial class DictionaryEditorDialog : System.Windows.Window, INotifyPropertyChanged
	{
		private string _TestResult =  string.Empty;

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Receives the final lines on OK; returning false keeps the dialog open, and when it is
		/// null the dialog closes without a callback.
		/// </summary>
		private readonly Func<IList<string>, bool> _commit;
		private readonly double _maxErrors;
		private readonly string _fieldLength;
		private readonly string _separator;
		/// <summary>
		/// Holds FullText as last shown in or applied from the text tab. It stays null until the
		/// text tab is first opened, so ApplyTextTab does nothing before then.
		/// </summary>
		private string _textShown;

		private string _FullText = string.Empty;
		private DictionaryRuleItem _SelectedRule;
		private string _SampleText;

		public DictionaryEditorDialog(IEnumerable<string> lines, string sampleText, double maxErrors, string fieldLength,
			string separator, string location, bool sortWarning, Func<IList<string>, bool> commit)
		{
			_commit = commit;
			_maxErrors = maxErrors;
			// An empty field length becomes "0" and an empty separator becomes "|". Test passes
			// both to SearchDict unchanged.
			_fieldLength = string.IsNullOrEmpty(fieldLength) ? "0" : fieldLength;
			_separator = string.IsNullOrEmpty(separator) ? "|" : separator;
			_SampleText = sampleText ?? string.Empty;
			Location = location;
			SortWarningVisibility = sortWarning ? Visibility.Visible : Visibility.Collapsed;

			Rules = new ObservableCollection<DictionaryRuleItem>();
			LoadRules(lines);

			InitializeComponent();
			Title = ToolTips.GetString("DictEditor_Title");

			// Selecting the first rule makes EditorEnabled true from the start whenever there are
			// rules.
			if (Rules.Count > 0)
				SelectedRule = Rules[0];
		}

		public ObservableCollection<DictionaryRuleItem> Rules { get; private set; }

		public DictionaryRuleItem SelectedRule
		{
			get { return _SelectedRule; }
			set
			{
				// The check compares identity, so two rules with the same content still count as
				// different selections.
				if (ReferenceEquals(_SelectedRule, value))
					return;
				_SelectedRule = value;
				Notify("SelectedRule");
				Notify("EditorEnabled");
				// The CanExecute results of the remove, move and condition commands depend on the
				// selection, so WPF is asked to query them again.
				CommandManager.InvalidateRequerySuggested();
			}
		}

		public bool EditorEnabled
		{
			get { return _SelectedRule != null; }
		}

		public string Location { get; private set; }

		public Visibility SortWarningVisibility { get; private set; }

		public string SampleText
		{
			get { return _SampleText; }
			set
			{
				if (_SampleText == value)
					return;
				_SampleText = value;
				Notify("SampleText");
			}
		}

		public string TestResult
		{
			get { return _TestResult; }
			private set
			{
				_TestResult = value;
				Notify("TestResult");
			}
		}

		public string FullText
		{
			get { return _FullText; }
			set
			{
				if (_FullText == value)
					return;
				// A null value is stored as an empty string, so FullText.Split in ApplyTextTab
				// never sees null.
				_FullText = value ?? string.Empty;
				Notify("FullText");
			}
		}

		public List<string> Lines
		{
			// Rules with empty Text are dropped, so neither the text tab nor the committed list
			// ever contains blank lines.
			get { return Rules.Select(r => r.Text).Where(t => t.Length > 0).ToList(); }
		}

		private void LoadRules(IEnumerable<string> lines)
		{
			Rules.Clear();
			// A null sequence gives an empty rule list, and null or empty lines are skipped.
			foreach (var line in lines ?? Enumerable.Empty<string>())
			{
				if (!string.IsNullOrEmpty(line))
					Rules.Add(new DictionaryRuleItem(line));
			}
			// Number is the 1-based position of the rule. The Test result and the OK error message
			// show it.
			Renumber();
		}

		private void Renumber()
		{
			for (int i = 0; i < Rules.Count; i++)
				Rules[i].Number = i + 1;
		}

		private bool TextTabSelected
		{
			get { return Tabs != null && Tabs.SelectedItem == TextTab; }
		}

		private void ApplyTextTab()
		{
			// Returns early when the text was never shown or not edited. This keeps the existing
			// rule objects and their selection instead of rebuilding them.
			if (_textShown == null || FullText == _textShown)
				return;

			int keep = _SelectedRule == null ? 0 : Rules.IndexOf(_SelectedRule);
			LoadRules(FullText.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries));
			// Tries to keep the same position after the rebuild. For example, if the fifth rule
			// (index 4) was selected and the text now has three lines, index 2 is selected.
			SelectedRule = Rules.Count == 0 ? null : Rules[Math.Max(0, Math.Min(keep, Rules.Count - 1))];
			_textShown = FullText;
		}

		private void Tabs_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			// SelectionChanged also bubbles up from nested selectors such as the rule list, so
			// only changes on the tab control itself are handled.
			if (!object.ReferenceEquals(e.OriginalSource, Tabs))
				return;
			if (TextTabSelected)
			{
				// The lines are joined with Environment.NewLine, and ApplyTextTab splits on CRLF,
				// LF or CR, so text pasted with any of these line endings parses.
				FullText = string.Join(Environment.NewLine, Lines);
				_textShown = FullText;
			}
			else
				ApplyTextTab();
		}

		private void SelectAndShow(DictionaryRuleItem rule)
		{
			SelectedRule = rule;
			CommandManager.InvalidateRequerySuggested();
			if (rule != null && RuleList != null)
				RuleList.ScrollIntoView(rule);
		}

		#region Commands

		public ICommand AddRuleCommand
		{
			get
			{
				return new SimpleCommand
				{
					CanExecuteDelegate = x => true,
					ExecuteDelegate = x =>
					{
						var rule = DictionaryRuleItem.CreateNew();
						// Inserts the new rule right after the selected one, or at the end when
						// nothing is selected.
						int index = _SelectedRule == null ? Rules.Count : Rules.IndexOf(_SelectedRule) + 1;
						Rules.Insert(index, rule);
						Renumber();
						SelectAndShow(rule);
						ValueBox.Focus();
					}
				};
			}
		}

		public ICommand RemoveRuleCommand
		{
			get
			{
				return new SimpleCommand
				{
					CanExecuteDelegate = x => _SelectedRule != null,
					ExecuteDelegate = x =>
					{
						int index = Rules.IndexOf(_SelectedRule);
						Rules.RemoveAt(index);
						Renumber();
						// Selects the rule that moved into the freed slot, or the new last rule.
						// For example, removing index 2 of three rules selects index 1.
						SelectAndShow(Rules.Count == 0 ? null : Rules[Math.Min(index, Rules.Count - 1)]);
					}
				};
			}
		}

		public ICommand MoveUpCommand
		{
			get
			{
				return new SimpleCommand
				{
					CanExecuteDelegate = x => _SelectedRule != null && Rules.IndexOf(_SelectedRule) > 0,
					ExecuteDelegate = x => MoveSelected(-1)
				};
			}
		}

		public ICommand MoveDownCommand
		{
			get
			{
				return new SimpleCommand
				{
					CanExecuteDelegate = x => _SelectedRule != null && Rules.IndexOf(_SelectedRule) < Rules.Count - 1,
					ExecuteDelegate = x => MoveSelected(1)
				};
			}
		}

		/// <summary>
		/// The CanExecute checks on MoveUp and MoveDown keep index + offset inside the list.
		/// SelectAndShow then scrolls the moved rule back into view.
		/// </summary>
		private void MoveSelected(int offset)
		{
			var rule = _SelectedRule;
			int index = Rules.IndexOf(rule);
			Rules.Move(index, index + offset);
			Renumber();
			SelectAndShow(rule);
		}

		public ICommand AddAlternativeCommand
		{
			get
			{
				return new SimpleCommand
				{
					CanExecuteDelegate = x => _SelectedRule != null,
					ExecuteDelegate = x => _SelectedRule.AddCondition(false)
				};
			}
		}

		public ICommand AddExclusionCommand
		{
			get
			{
				return new SimpleCommand
				{
					CanExecuteDelegate = x => _SelectedRule != null,
					ExecuteDelegate = x => _SelectedRule.AddCondition(true)
				};
			}
		}

		public ICommand RemoveConditionCommand
		{
			get
			{
				return new SimpleCommandParam<object>
				{
					CanExecuteDelegate = x => true,
					ExecuteDelegate = x =>
					{
						var condition = x as DictionaryConditionItem;
						if (condition == null || _SelectedRule == null)
							return;
						// A condition sits in only one of the two lists, so Exclusions is tried
						// only when it is not found among the Alternatives.
						if (!_SelectedRule.Alternatives.Remove(condition))
							_SelectedRule.Exclusions.Remove(condition);
					}
				};
			}
		}

		public ICommand TestCommand
		{
			get
			{
				return new SimpleCommand
				{
					CanExecuteDelegate = x => true,
					ExecuteDelegate = x => Test()
				};
			}
		}

		private void Test()
		{
			// Applies any text-tab edits first, so the test uses what the user sees.
			ApplyTextTab();
			string sample = _SampleText ?? string.Empty;
			var matcher = new OCRMatch { OCRDict = Lines.ToArray() };

			string value = matcher.SearchDict(sample, _separator, _maxErrors, _fieldLength, false, false);
			// An empty result from SearchDict counts as no match.
			if (string.IsNullOrEmpty(value))
			{
				TestResult = ToolTips.GetString("DictEditor_NoMatch");
				return;
			}

			// Attribute the result to the rule that supplied it: the first rule
			// that recognizes the sample.
			var source = Rules.FirstOrDefault(
				r => r.Text.Length > 0 && matcher.SearchDictEntry(sample, r.Text, false, _maxErrors).Length > 0);
			if (source == null)
			{
				TestResult = string.Format(CultureInfo.CurrentCulture, ToolTips.GetString("DictEditor_ResultNoRule"), value);
				return;
			}
			TestResult = string.Format(CultureInfo.CurrentCulture, ToolTips.GetString("DictEditor_Result"), value, source.Number);

			// Selection is left alone on the text tab, because the rule list is not visible there.
			if (!TextTabSelected)
				SelectAndShow(source);
		}

		public ICommand OKCommand
		{
			get
			{
				return new SimpleCommand
				{
					CanExecuteDelegate = x => true,
					ExecuteDelegate = x =>
					{
						// Rules are rebuilt from edited text before validation, so errors typed in
						// the text tab are caught too.
						ApplyTextTab();
						var invalid = Rules.FirstOrDefault(r => r.HasErrors);
						if (invalid != null)
						{
							// Switches to the rules tab so the invalid rule can be shown. The
							// message gives its Number and its first error.
							if (TextTabSelected)
								Tabs.SelectedItem = RulesTab;
							SelectAndShow(invalid);
							MessageBox.Show(this, string.Format(CultureInfo.CurrentCulture,
								ToolTips.GetString("DictEditor_ErrorsOnSave"), invalid.Number, invalid.Errors[0]), Title,
								MessageBoxButton.OK, MessageBoxImage.Warning);
							return;
						}
						if (_commit != null && !_commit(Lines))
							return;
						DialogResult = true;
						Close();
					}
				};
			}
		}

		public ICommand CancelCommand
		{
			get
			{
				return new SimpleCommand
				{
					CanExecuteDelegate = x => true,
					ExecuteDelegate = x => { DialogResult = false; Close(); }
				};
			}
		}

		private void Notify(string property)
		{
			var handler = PropertyChanged;
			if (handler != null)
				handler(this, new PropertyChangedEventArgs(property));
		}

		#endregion
	}
}
