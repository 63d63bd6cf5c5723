/*
 * WPF binding converter that multiplies the bound number by a factor given as the converter
 * parameter and returns the product as text. As a markup extension, it hands every XAML use one
 * shared instance.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace UCCNotify.UCCUtilities
{
    [ValueConversion(typeof(string), typeof(string))]
    public class RatioConverter : MarkupExtension, IValueConverter
    {
        #region IValueConverter Members
        private static RatioConverter _instance;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter is parsed with invariant culture. "G0" does not round to whole
            // numbers: value 3 with parameter "0.25" gives "0.75".
            return (System.Convert.ToDouble(value) * System.Convert.ToDouble(parameter, CultureInfo.InvariantCulture)).
              ToString("G0", CultureInfo.InvariantCulture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only, so binding a value back throws.
            throw new NotSupportedException();
        }
        #endregion

        #region MarkupExtension Members

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Created on first use and then reused.
            return _instance ?? (_instance = new RatioConverter());
        }
        #endregion
    }
}
