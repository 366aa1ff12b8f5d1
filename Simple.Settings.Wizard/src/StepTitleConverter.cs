using System;
using System.Globalization;
using System.Windows.Data;

namespace Simple.Settings.Wizard
{
    /// <summary>
    /// The caption of the Template Control step's "last instance" box (bound to the step's
    /// IsCurrentStep, which does not change it).
    /// </summary>
    [ValueConversion(typeof(bool), typeof(string))]
    public class StepTitleConverter : IValueConverter
    {
        public static StepTitleConverter Instance = new StepTitleConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return "Use the last match of the template (---)";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Cannot convert back");
        }
    }
}
