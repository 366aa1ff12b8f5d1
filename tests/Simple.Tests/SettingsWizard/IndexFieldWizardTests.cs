/*
 * Drives IndexFieldSettings, the wizard's field object, without its windows. Presets are added
 * through its commands, and templates are tested through OCRMatch the way the wizard's test does.
 * Private members are reached by reflection, and table specs are parsed from the field's template
 * and written back to it. The step view model that names WPF views is built only when the Mono
 * runtime is absent.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Simple.ControlLibrary.Wizard.Models;
using Simple.OCREdit;
using Simple.Settings;
using Simple.Settings.Wizard;
using Xunit;

namespace Simple.Tests.SettingsWizard
{
	/// <summary>
	/// The Index Field Wizard's business object (IndexFieldSettings) and the dictionary editor's
	/// rules, below their windows (WPF does not run under Mono).
	/// </summary>
	public class IndexFieldWizardTests
	{
		/// <summary>
		/// Wraps a field named Invoice, of the given type and template, in a new settings object.
		/// </summary>
		private static IndexFieldSettings Settings(string type, string template)
		{
			IndexFieldSettings settings = new IndexFieldSettings();
			settings.IndexField = new IndexField { Name = "Invoice", Type = type, Template = template };
			return settings;
		}

		[Fact]
		public void DateReplacementsFixTheSampleBeforeTheTemplateTest()
		{
			IndexFieldSettings settings = Settings(FieldType.OCR.ToString(), "##-##-####");
			settings.IndexField.OcrReplaceErrors = "Dates";
			// Executing the command adds the selected preset's replacement pairs to the field.
			settings.AddReplaceCommand.Execute(null);

			// What TestTemplate does with the field's settings: fix the text, then search the template.
			string fixedText = OCRMatch.OCRFixText("Due 12'05_2024 net", settings.IndexField.OcrReplaceTextDict, 0, 0, settings.IndexField.OcrReplace);
			string match = OCRMatch.SearchTemplate(fixedText, settings.IndexField.Template, false, false, settings.RegexTemplates, settings.IndexField.TemplateSeparator, false);

			Assert.Contains(settings.IndexField.OcrReplaceText, p => p.findValue == "'" && p.replaceValue == "-");
			// Traced: "Due 12'05_2024 net" becomes "Due 12-05-2024 net", with ' and _ both turned
			// into -. Only after that does ##-##-#### find 12-05-2024.
			Assert.Equal("12-05-2024", match);
		}

		[Fact]
		public void NumbersToLettersPresetTurnsOnesAndZerosIntoLetters()
		{
			IndexFieldSettings settings = Settings(FieldType.OCR.ToString(), string.Empty);
			settings.IndexField.OcrReplaceErrors = "Numbers to Letters";
			settings.AddReplaceCommand.Execute(null);

			// The fixing TestTemplate and OCR apply with the field's replacements.
			string fixedText = OCRMatch.OCRFixText("1I0", settings.IndexField.OcrReplaceTextDict, 0, 0, settings.IndexField.OcrReplace);

			Assert.Equal("IIO", fixedText);
		}

		[Fact]
		public void TableFieldKeepsTheTableMatchingStep()
		{
			IndexFieldSettings settings = Settings(FieldType.Table.ToString(), string.Empty);

			// The kind the Matching step's route options compare the field's type with.
			Assert.Equal(settings.IndexField.Type, IndexFieldValidationRule.FieldType.Table.ToString());
			// The options name the step views, WPF types that load only off Mono.
			if (Type.GetType("Mono.Runtime") == null)
				AssertNoMatchingOptionSkipsTheTableStep(settings);
		}

		/// <summary>
		/// Kept out of line so the WPF types this method names are resolved only when it is called,
		/// which the caller skips under Mono.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void AssertNoMatchingOptionSkipsTheTableStep(IndexFieldSettings settings)
		{
			settings.WizModel = new WizardViewModel<IndexFieldSettings> { BusinessObject = settings };
			Type page = typeof(IndexFieldSettings).Assembly.GetType("Simple.Settings.Wizard.IndexFieldPage2VM");
			// Looked up by name and created by reflection, with non-public constructors allowed,
			// passing the settings as the one argument.
			object step = Activator.CreateInstance(page, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { settings }, null);
			RouteOptionGroupViewModel<MatchingType> options = (RouteOptionGroupViewModel<MatchingType>)page.GetProperty("MatchingTypes").GetValue(step);

			// No route option on the matching step may list the table view among the views it
			// skips, so choosing any option keeps the table step.
			Assert.All(options.RouteOptionViewModels, o => Assert.DoesNotContain(typeof(IndexFieldTable), o.ViewTypesToSkip));
		}

		[Fact]
		public void AddTemplateTakesTheSampleBeforeTheDescription()
		{
			IndexFieldSettings settings = Settings(FieldType.OCR.ToString(), string.Empty);
			// AddTemplate is private and is reached by reflection. It reads SelectedTemplate and
			// writes the field's Template.
			MethodInfo addTemplate = typeof(IndexFieldSettings).GetMethod("AddTemplate", BindingFlags.NonPublic | BindingFlags.Instance);

			settings.SelectedTemplate = "ABC-123 (Invoice)";
			addTemplate.Invoke(settings, null);
			string first = settings.IndexField.Template;
			settings.IndexField.Template = string.Empty;
			settings.SelectedTemplate = "(Any text)";
			addTemplate.Invoke(settings, null);

			// From "ABC-123 (Invoice)" only the sample before the bracketed description is kept,
			// and "(Any text)" adds no bracket either.
			Assert.StartsWith("ABC-123", first);
			Assert.DoesNotContain("(", first);
			Assert.DoesNotContain("(", settings.IndexField.Template);
		}

		[Fact]
		public void TableSpecRowsComposeTheTableTemplate()
		{
			// The template lists rows as "columns,header" separated by |. A - before the header
			// marks a row whose header row is not kept.
			IndexFieldSettings settings = Settings(FieldType.Table.ToString(), "3,Qty|4,-Item");

			Assert.Equal(new[] { "3:Qty:True", "4:Item:False" }, settings.TableSpecs.Select(s => s.Columns + ":" + s.HeaderText + ":" + s.KeepHeaderRow));
			settings.AddTableSpecCommand.Execute(null);
			settings.TableSpecs.Last().Columns = 2;
			settings.TableSpecs.Last().HeaderText = "Total";
			settings.TableSpecs[0].KeepHeaderRow = false;

			// Each edit rewrites the template: row one gains a -, and the added row appears as
			// 2,Total.
			Assert.Equal("3,-Qty|4,-Item|2,Total", settings.IndexField.Template);
			// 4 is the widest of the rows' 3, 4 and 2 columns.
			Assert.Equal(4, settings.TableColumnCount);
		}

		[Fact]
		public void DictionaryRuleEditedInTheEditorFindsItsValue()
		{
			// The first part is the value returned on a match, then one alternative whose phrases
			// are joined by &&, then an exclusion marked by ^.
			DictionaryRuleItem item = new DictionaryRuleItem("ACME Corp|acme&&invoice|^credit note");
			DictionaryRule rule = item.ToRule();

			Assert.Equal("ACME Corp|acme&&invoice|^credit note", rule.Format());
			Assert.Equal(new[] { "acme", "invoice" }, item.Alternatives.Single().Phrases);
			// The first text matches regardless of case because both acme and invoice appear. The
			// second holds credit note, which the ^ part excludes.
			Assert.True(rule.Matches("ACME Ltd Invoice 42", false, 0));
			Assert.False(rule.Matches("ACME credit note for invoice 42", false, 0));

			// The editor's Test button: the rules' lines searched as the job's dictionary.
			OCRMatch matcher = new OCRMatch { OCRDict = new[] { rule.Format(), "Globex|globex" } };
			Assert.Equal("ACME Corp", matcher.SearchDict("acme invoice 42", "|", 0, "", false, false));
			Assert.Equal(string.Empty, matcher.SearchDict("acme credit note invoice", "|", 0, "", false, false));
		}
	}
}
