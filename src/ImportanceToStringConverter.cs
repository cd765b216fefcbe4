/*
 * WPF value converters that turn bound values into display text. One maps an importance level to a
 * fixed English label. The other passes strings through, reads the inner text of XML elements, and
 * turns anything else into an empty string. Both ConvertBack methods return an empty string and
 * never convert back.
 */
using System;
using System.Windows.Data;
namespace MitaLia
{
    public class ImportanceToStringConverter : IValueConverter
    {
         public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string label = "";
            if (value == null) return "";
            // A non-null value of an unrelated type makes this unboxing cast throw
            // InvalidCastException instead of returning a label.
            var importance = (ActionImportanceEnum)value;
            switch (importance)
            {
                case ActionImportanceEnum.Critical:
                    label = "Critical";
                    break;
                case ActionImportanceEnum.Recommended:
                    label = "Recommended";
                    break;
                case ActionImportanceEnum.Optional:
                    label = "Optional";
                    break;                
            }            
            // An importance outside the three listed cases falls through the switch, so it returns
            // the empty label.
            return label;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return "";
        }

    }

     public class ObjectToStringConverter : IValueConverter
     {
         public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
         {
             // Null matches neither type test, so it ends in the final branch and returns an empty
             // string.
             if (value is string)
                 return value;
             else if (value is System.Xml.XmlElement)
             {
                 return (value as System.Xml.XmlElement).InnerText;
             }
             else
                 return "";
         }

         public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
         {
             return "";
         }
     }
}
