/*
 * Converts bool values to and from the translated Yes / No words for display, and leaves every
 * other case to BooleanConverter.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace ValroLor
{
    /// <summary>
    /// Shows bool layout properties as the translated Yes / No and reads either word (or True /
    /// False) back.
    /// </summary>
    internal sealed class CompanyYesNoConverter : BooleanConverter
    {
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is bool)
                return CompanySetupText.T((bool)value ? "layYes" : "layNo");
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string text = value as string;
            if (text != null)
            {
                text = text.Trim();
                // The text was trimmed and is compared ignoring case under the current culture, so
                // " yes " reads as true when the translated word is "Yes".
                if (string.Equals(text, CompanySetupText.T("layYes"), StringComparison.CurrentCultureIgnoreCase)) return true;
                if (string.Equals(text, CompanySetupText.T("layNo"), StringComparison.CurrentCultureIgnoreCase)) return false;
            }
            // Text that matches neither translated word, and any value that is not a string, falls
            // back to BooleanConverter, which reads True / False.
            return base.ConvertFrom(context, culture, value);
        }
    }
}
