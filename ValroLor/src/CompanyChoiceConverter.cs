using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace ValroLor
{
    /// <summary>
    /// A fixed drop-down list for a string layout property: the stored values come from the
    /// values callback (read each time the list opens) and are shown through the display callback.
    /// A displayed text is turned back into its stored value; unknown text is kept as typed.
    /// </summary>
    internal sealed class CompanyChoiceConverter : StringConverter
    {
        private readonly Func<IEnumerable<string>> values;
        private readonly Func<string, string> display;

        public CompanyChoiceConverter(Func<IEnumerable<string>> values, Func<string, string> display)
        {
            this.values = values;
            this.display = display;
        }

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context) { return true; }
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context) { return true; }
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            return new StandardValuesCollection(values().ToArray());
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is string) return display((string)value);
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string text = value as string;
            if (text == null) return base.ConvertFrom(context, culture, value);
            foreach (string v in values())
                if (v == text || display(v) == text) return v;
            return text;
        }
    }
}
