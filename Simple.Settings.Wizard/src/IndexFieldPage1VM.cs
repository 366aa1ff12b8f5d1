/*
 * Builds the list of index field types the wizard offers and links each type to the wizard pages
 * that should be skipped. WizardTypes creates the options the first time it is read. OptionChanged
 * writes the chosen type's display name into the settings and marks the step valid. In edit mode
 * the option matching the existing field's type is selected up front.
 */
using Simple.ControlLibrary.Wizard.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace Simple.Settings.Wizard
{
    /// <summary>
    /// The view model for the "Field Types" wizard step, which offers one option for each index
    /// field type.
    /// </summary>
    class IndexFieldPage1VM : WizardStepViewModelBase<IndexFieldSettings>
    {
        /// <summary>
        /// Set by OptionChanged and never cleared again, so once any option has been selected
        /// IsValid stays true.
        /// </summary>
        bool _OptionSelected;
        RouteOptionGroupViewModel<FieldType> _WizardTypes;
        List<RouteOptionViewModel<FieldType>> routeOptions;
        public IndexFieldPage1VM(IndexFieldSettings settings) : base(settings)
        {
            IsCurrentStep = false;
        }

        public override string DisplayName
        {
            get
            {
                return "Field Types";
            }
        }

        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
        }



        public override bool IsValid()
        {
            return _OptionSelected;
        }

        /// <summary>
        /// Created lazily, so the option group and its handlers exist only after the first read.
        /// </summary>
        public RouteOptionGroupViewModel<FieldType> WizardTypes
        {
            get
            {
                if(_WizardTypes == null)
                {
                    CreateOptions();
                }
                return _WizardTypes;
            }
        }

        void CreateOptions()
        {
            routeOptions = new List<RouteOptionViewModel<FieldType>>();


            // In a new field, AutoZone skips the zone and dictionary pages; in edit mode it skips
            // none of them.
            List<Type> viewTypesToSkip = new List<Type>();
            if (!BusinessObject.IsEditMode)
            {
                viewTypesToSkip.Add(typeof(IndexFieldZones));
                viewTypesToSkip.Add(typeof(IndexFieldDict));
            }

            // The numbers 0 to 13 follow list order. Each ViewTypesToSkip list names the pages the
            // wizard leaves out for that type, for example NoPrompt skips IndexFieldPage2,
            // IndexFieldDict, IndexFieldTemplate and IndexFieldZones.
            routeOptions.Add(new RouteOptionViewModel<FieldType>(FieldType.AutoZone, 0) { ViewTypesToSkip = viewTypesToSkip });
            routeOptions.Add(new RouteOptionViewModel<FieldType>(FieldType.Barcode, 1) { ViewTypesToSkip = new List<Type>() { typeof(IndexFieldZones), typeof(IndexFieldDict) } });
            routeOptions.Add(new RouteOptionViewModel<FieldType>(FieldType.Date, 2) { ViewTypesToSkip = new List<Type>() });
            routeOptions.Add(new RouteOptionViewModel<FieldType>(FieldType.Numbers, 3) { ViewTypesToSkip = new List<Type>() { typeof(IndexFieldDict) } });
            routeOptions.Add(new RouteOptionViewModel<FieldType>(FieldType.Email, 4) { ViewTypesToSkip = new List<Type>() { typeof(IndexFieldDict), typeof(IndexFieldTemplate), typeof(IndexFieldZones) } });
            routeOptions.Add(new RouteOptionViewModel<FieldType>(FieldType.EventLogic, 5) { ViewTypesToSkip = new List<Type>() { typeof(IndexFieldDict) } });
            routeOptions.Add(new RouteOptionViewModel<FieldType>(FieldType.FolderBarcode, 6) { ViewTypesToSkip = new List<Type>() { typeof(IndexFieldTemplate) } });
            routeOptions.Add(new RouteOptionViewModel<FieldType>(FieldType.Image, 7) { ViewTypesToSkip = new List<Type>() { typeof(IndexFieldDict) } });
            routeOptions.Add(new RouteOptionViewModel<FieldType>(FieldType.LinkedReturn, 8) { ViewTypesToSkip = new List<Type>() });
            routeOptions.Add(new RouteOptionViewModel<FieldType>(FieldType.MessageBox, 9) { ViewTypesToSkip = new List<Type>() { typeof(IndexFieldDict) } });
            routeOptions.Add(new RouteOptionViewModel<FieldType>(FieldType.Table, 10) { ViewTypesToSkip = new List<Type>() });        
            routeOptions.Add(new RouteOptionViewModel<FieldType>(FieldType.Text, 11) { ViewTypesToSkip = new List<Type>() { typeof(IndexFieldDict) } });
            routeOptions.Add(new RouteOptionViewModel<FieldType>(FieldType.Last, 12) { ViewTypesToSkip = new List<Type>() });
            routeOptions.Add(new RouteOptionViewModel<FieldType>(FieldType.NoPrompt, 13) { ViewTypesToSkip = new List<Type>() { typeof(IndexFieldPage2), typeof(IndexFieldDict), typeof(IndexFieldTemplate), typeof(IndexFieldZones) } });

            // Only Table keeps the IndexFieldTable page; it also drops the template and dictionary
            // pages. Every other type gets IndexFieldTable added to its skip list.
            foreach (var item in routeOptions)
            {
                if (item.GetValue() == FieldType.Table)
                {
                    if (!item.ViewTypesToSkip.Contains(typeof(IndexFieldTemplate)))
                    {
                        item.ViewTypesToSkip.Add(typeof(IndexFieldTemplate));

                    }
                    if (!item.ViewTypesToSkip.Contains(typeof(IndexFieldDict)))
                    {
                        item.ViewTypesToSkip.Add(typeof(IndexFieldDict));
                    }
                    item.ViewTypesToSkip.Remove(typeof(IndexFieldTable));
                }
                else
                {
                    if (!item.ViewTypesToSkip.Contains(typeof(IndexFieldTable)))
                    {
                        item.ViewTypesToSkip.Add(typeof(IndexFieldTable));
                    }
                }
            }

            // Handlers are attached before the edit-mode selection below, so any change
            // notification raised by those IsSelected assignments reaches OptionChanged.
            foreach (var option in routeOptions)
            {
                option.PropertyChanged += OptionChanged;
            }

            // Copies the options into a list of IRouteOption for SetRouteOptionGroup.
            List<IRouteOption> options = new List<IRouteOption>();
            for(int i = 0; i < routeOptions.Count; i++)
            {
                options.Add(routeOptions[i]);
            }
            

            SetRouteOptionGroup(options);

            var text = "Select Index Field Type";


            _WizardTypes = new RouteOptionGroupViewModel<FieldType>(text)
            {
                RouteOptionViewModels = new ReadOnlyCollection<RouteOptionViewModel<FieldType>>(routeOptions)
            };

            if (BusinessObject.IsEditMode)
            {
                foreach(var item in routeOptions)
                {
                    // Compares the stored type with each display name ignoring case; every option
                    // that does not match is deselected.
                    if(BusinessObject.IndexField.Type.ToLower() == item.DisplayName.ToLower())
                    {
                        item.IsSelected = true;
                    }
                    else
                    {
                        item.IsSelected = false;
                    }
                }
            }

        }

        void GetSelectedOption(RouteOptionViewModel<FieldType> option)
        {
        }

        /// <summary>
        /// Reacts to any property change on an option but acts only while that option is selected,
        /// storing its display name as the field type.
        /// </summary>
        void OptionChanged(object sender, PropertyChangedEventArgs e)
        {
            var option = sender as RouteOptionViewModel<FieldType>;

            if(option.IsSelected)
            {
                _OptionSelected = true;
                BusinessObject.IndexField.Type = option.DisplayName;
            }
        }

    }
}
