/*
 * Declares a two-way value converter contract and a null-tolerant equality helper.
 */
using System;
using System.Linq.Expressions;

namespace GalveTor {
    public interface ISimpleValueConverter {
        object Convert(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture);
        object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture);
    }

    public static class Utilities {

        /// <summary>
        /// Two nulls are equal and a single null is unequal; otherwise Equals compares boxed values
        /// by value, so two separately boxed 5s count as equal.
        /// </summary>
        public static bool ValueTypeAwareEquals(object val1, object val2) {
            if (val2 == null || val1 == null) {
                return val1 == val2;
            }
            return val1.Equals(val2);
        }
    }

}
