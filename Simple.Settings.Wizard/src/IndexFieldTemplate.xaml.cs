/*
 * Provides the wizard step for template options. Its view model adds a LastInstance flag that has
 * no field of its own. The flag reads and writes a "---" marker at the start of the shared index
 * field's Template, placed after a leading "^^^" when one is there, so the flag is stored wherever
 * the template is stored.
 */
using System;
using System.Windows;
using System.Windows.Controls;


using System.Windows.Media.Animation;
using System.ComponentModel;

using Simple.Settings.Wizard;
using Simple.Settings;
using Simple.Settings.Import;
using Simple.ControlLibrary.Wizard.Models;
using Simple.ControlLibrary.Wizard.Views;
using Simple.ControlLibrary.Wizard;
using Collections = System.Collections.ObjectModel;

namespace Simple.Settings.Wizard
{
    /// <summary>
    /// Interaction logic for IndexFieldTemplate.xaml
    /// </summary>
    public partial class IndexFieldTemplate : UserControl
    {
        public IndexFieldTemplate()
        {
            InitializeComponent();
        }
    }

    internal class IndexFieldTemplateVM : WizardStepViewModelBase<IndexFieldSettings>
    {
        public IndexFieldTemplateVM(IndexFieldSettings i)
            : base(i)
        {
            IsCurrentStep = true;
        }

        public override string DisplayName
        {
            get { return "Template Control"; }
        }

        public override bool IsValid()
        {
            //we don't have any required fields on this page, so it is just always valid
            return true;
        }

        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
        }

        public Boolean LastInstance
        {
            get
            {
                // Either prefix counts, so "---abc" and "^^^---abc" both read as true.
                if(BusinessObject.IndexField.Template.StartsWith("---") ||
                    BusinessObject.IndexField.Template.StartsWith("^^^---"))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            set
            {
                if (value == true)
                {
                    // A "---" is added only when neither prefix is present, so setting true again
                    // does not stack markers; "abc" becomes "---abc".
                    if (!BusinessObject.IndexField.Template.StartsWith("---") &&
                        !BusinessObject.IndexField.Template.StartsWith("^^^---"))
                    {
                        BusinessObject.IndexField.Template = "---" + BusinessObject.IndexField.Template;
                    }
                }
                else
                {
                    // Checked first: a template starting with "---" loses exactly those three
                    // characters.
                    if (BusinessObject.IndexField.Template.StartsWith("---"))
                    {
                        BusinessObject.IndexField.Template = BusinessObject.IndexField.Template.Substring(3);
                    }
                    else if (BusinessObject.IndexField.Template.StartsWith("^^^---"))
                    {
                        // The leading "^^^" is kept and only the "---" after it is removed, so
                        // "^^^---abc" becomes "^^^abc".
                        BusinessObject.IndexField.Template = "^^^" + BusinessObject.IndexField.Template.Substring(6);
                    }
                }
                // Raised whether or not the template actually changed.
                OnPropertyChanged("LastInstance");
            }
        }
    }
}
