/*
 * Two TypeConverters let a property grid show and edit these user types as text. IpConverter turns
 * a trimmed string into an IpAddr, and an IpAddr back into its IpAddress text.
 * SelectStringListConverter reads the property's current list through the grid context and offers
 * its lzValuesList as a closed drop-down. When an item is picked, it sets StrValue on the result
 * of Clone() and returns that object, without setting StrValue on the list the property currently
 * holds.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace PNConfiguration.UserTypes
{
    /// <summary>
    /// IpAddr to and from its text, e.g. "10.0.0.1"; a text that does not parse throws.
    /// </summary>
    public class IpConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string)
            {
                return new IpAddr(((string)value).Trim());
            }
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is IpAddr)
            {
                return ((IpAddr)value).IpAddress;
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }

    /// <summary>
    /// SelectStringList to the text of its chosen item (or its index as int), and from an item text
    /// to a copy of the edited list with that item chosen; the item texts are the grid's pick list.
    /// </summary>
    public class SelectStringListConverter : TypeConverter
    {
        /// <summary>
        /// Both the pick list and the clone come from the property's current value. Without a
        /// context or property descriptor there is no value, so the callers fall back to an empty
        /// list or to the base conversion.
        /// </summary>
        private static SelectStringList Current(ITypeDescriptorContext context)
        {
            if (context == null || context.PropertyDescriptor == null)
            {
                return null;
            }
            return context.PropertyDescriptor.GetValue(context.Instance) as SelectStringList;
        }

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            // Returning true makes the list exclusive: the grid accepts only the listed item
            // texts, not free typing.
            return true;
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            SelectStringList current = Current(context);
            // A missing list or a null lzValuesList gives an empty drop-down rather than an
            // exception.
            return new StandardValuesCollection(current == null || current.lzValuesList == null ? new string[0] : current.lzValuesList);
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            SelectStringList current = Current(context);
            if (value is string && current != null)
            {
                SelectStringList selected = current.Clone();
                selected.StrValue = (string)value;
                return selected;
            }
            return base.ConvertFrom(context, culture, value);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            // Only int is added here, because the base converter already reports string as
            // supported and ConvertTo handles both.
            return destinationType == typeof(int) || base.CanConvertTo(context, destinationType);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (value is SelectStringList)
            {
                if (destinationType == typeof(int))
                {
                    return ((SelectStringList)value).Value;
                }
                if (destinationType == typeof(string))
                {
                    return ((SelectStringList)value).StrValue;
                }
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
