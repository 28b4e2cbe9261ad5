/*
 * WPF value converter that negates a boolean for one-way bindings; the target type must be bool,
 * and converting back is not supported.
 */
using System;
using System.Windows.Data;

namespace Melreza.WebStore.Client.Nuget.Powershell
{
	[ValueConversion(typeof(bool), typeof(bool))]
	public class InverseBooleanConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (targetType != typeof(bool))
				throw new InvalidOperationException("The target must be a boolean");

			// A null or non-bool value throws on the cast.
			return !(bool)value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
