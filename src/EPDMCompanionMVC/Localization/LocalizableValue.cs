/*
 * Wraps a raw value so it can be parsed from text, or formatted as text, in a chosen culture. The
 * value is kept twice: as the original object and as its Convert.ToString text. The To* and Try*
 * members parse that text with the stored format provider. ToString formats int, float and double
 * values with an "N" number format whose decimal count comes from GetSpecifier.
 */
using System;
using System.Globalization;

namespace EPDMCompanionMVC.Localization
{
    public class LocalizableValue
    {
        private object objValue;
        private string strValue;
        private IFormatProvider culture;

        /// <summary>
        /// Needs LocalizationManager to resolve a culture name for the current language;
        /// CultureInfo throws if that string is not a recognised culture name.
        /// </summary>
        public LocalizableValue(object val)
        {
            objValue = val;
            // Every parsing method works from this text, not from objValue.
            strValue = Convert.ToString(val);
            // by default create it based on the localizable string info
            // which might not be enough for what we want to report
            culture = new CultureInfo(LocalizationManager.GetLocalizedString("Locale.Code"));
        }

        public LocalizableValue(object val, IFormatProvider provider)
            : this(val)
        {
            // Runs after the chained constructor, so the given provider replaces the default
            // culture.
            culture = provider;
        }

        public static string GetSpecifier(double input)
        {
            return GetSpecifier(input.ToString(CultureInfo.InvariantCulture));
        }

        public static string GetSpecifier(float input)
        {
            return GetSpecifier(input.ToString(CultureInfo.InvariantCulture));
        }

        public static string GetSpecifier(int input)
        {
            return GetSpecifier(input.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Builds an "N" format whose precision equals the number of characters after the first
        /// '.', e.g. "3.25" gives "N2" and "42" gives "N0". The numeric overloads pass
        /// invariant-culture text, so their separator is always '.'.
        /// </summary>
        public static string GetSpecifier(string input)
        {
            string[] splits = input.Split('.');
            if (splits.Length > 1)
            {
                return "N" + splits[1].Length.ToString();
            }
            return "N0";
        }

        public DateTime ToDateTime()
        {
            // AssumeUniversal treats text without zone information as UTC, and the result comes
            // back converted to local time.
            return DateTime.Parse(strValue, culture, DateTimeStyles.AssumeUniversal);
        }

        /// <summary>
        /// Unlike the other parsers, this one uses the caller's provider rather than the stored
        /// culture.
        /// </summary>
        public decimal ToDecimal(IFormatProvider provider)
        {
            return Decimal.Parse(strValue, provider);
        }

        public double ToDouble()
        {
            // Only digits, the culture's decimal separator and its group separators are accepted;
            // a sign or surrounding whitespace makes Parse throw. The same styles apply to
            // ToSingle, TrySingle and TryDouble.
            NumberStyles styles = NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands;
            return Double.Parse(strValue, styles, culture);
        }

        /// <summary>
        /// The integer parsers accept surrounding whitespace, a leading sign and group separators
        /// but no decimal point, e.g. " -1,200 " in an English culture gives -1200.
        /// </summary>
        public short ToInt16()
        {
            return Int16.Parse(strValue, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands, culture);
        }

        public int ToInt32()
        {
            return Int32.Parse(strValue, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands, culture);
        }

        public long ToInt64()
        {
            return Int64.Parse(strValue, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands, culture);
        }

        public float ToSingle()
        {
            NumberStyles styles = NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands;
            return Single.Parse(strValue, styles, culture);
        }

        /// <summary>
        /// The Try* variants return false instead of throwing when the text does not fit the same
        /// styles as their To* counterparts.
        /// </summary>
        public bool TryDateTime(out DateTime outValue)
        {
            return DateTime.TryParse(strValue, culture, DateTimeStyles.AssumeUniversal, out outValue);
        }

        public bool TrySingle(out float outValue)
        {
            NumberStyles styles = NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands;
            return Single.TryParse(strValue, styles, culture, out outValue);
        }

        public bool TryDouble(out double outValue)
        {
            NumberStyles styles = NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands;
            return Double.TryParse(strValue, styles, culture, out outValue);
        }

        public bool TryInt(out int outValue)
        {
            return Int32.TryParse(strValue, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands, culture, out outValue);
        }

        /// <summary>
        /// Only boxed int, float and double values are formatted with the stored culture; a double
        /// 1234.5 gets "N1" and prints "1.234,5" in a German culture. Every other type, including
        /// decimal and long, goes through Convert.ToString.
        /// </summary>
        public override string ToString()
        {
            if(objValue is Int32)
            {
                int val = (int)objValue;
                string specifier = GetSpecifier(val);
                return val.ToString(specifier, culture);
            }
            else if (objValue is float)
            {
                float val = (float)objValue;
                string specifier = GetSpecifier(val);
                return val.ToString(specifier, culture);
            }
            else if (objValue is double)
            {
                double val = (double)objValue;
                string specifier = GetSpecifier(val);
                return val.ToString(specifier, culture);
            }

            return Convert.ToString(objValue);
        }
    }
}
