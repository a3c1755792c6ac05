/*
 * Turns a directory-type number into a display label for WPF bindings. Convert parses the value's
 * string form as an int and maps 1, 3, 4, 5 and 6 through the static fields to fixed labels. Any
 * other number, including 2, yields "Standard", and null yields an empty string. ConvertBack
 * returns its input unchanged.
 */
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Serilog;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using ToolTip = System.Windows.Controls.ToolTip;


namespace PribeTix.View
{
    public class TypeOfDirectoryConverter : BaseConverter, IValueConverter
    {
        private static int JOBXML_RDS_DMS = 1;
        private static int ERECHNUNG_RE_SIG_PRUEF = 3;
        private static int ERECHNUNG_RA_SIG_PRUEF = 4;
        private static int ERECHNUNG_RA_SIG_ERST = 5;
        private static int ERECHNUNG_RA_SIG_ERST_STB = 6;


        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null)
            {
                // Parsing the ToString() form means both an int and a numeric string such as "4"
                // reach the label lookup.
                return GetDirectoryTypeLabel(int.Parse(value.ToString()));
            }

            return string.Empty;
        }


        private static string GetDirectoryTypeLabel(int? mode)
        {
            if (mode == JOBXML_RDS_DMS)
            {
                return "DATEV XML-Schnittstelle online/DMS/Dok.ablage";
            }
            else if (mode == ERECHNUNG_RE_SIG_PRUEF)
            {
                return "eRechnung Signatur prüfen";
            }
            else if (mode == ERECHNUNG_RA_SIG_PRUEF)
            {
                return "eRechnung Signatur prüfen (Rechnungsausgang)";
            }
            else if (mode == ERECHNUNG_RA_SIG_ERST)
            {
                return "eRechnung Signatur erstellen";
            }
            else if (mode == ERECHNUNG_RA_SIG_ERST_STB)
            {
                return "eRechnung(RA) Signatur erstellen (Stb)";
            }

            return "Standard";
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            return value;
        }
    }
}
