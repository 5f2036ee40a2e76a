/*
 * Turns a vault's date-format number, read from the current user's registry, into a .NET custom
 * date format string. GetDBDateFormat asks GetDBDateFormatNumber for the number and maps it
 * through a fixed table. A missing key, a missing or unreadable value, or any number not in the
 * table yields an empty string.
 */
namespace EPDMCompanionMVC.Utilities
{
    using Microsoft.Win32;
    using System;

    public class DBDateFormatter
    {
        public static string GetDBDateFormat(string vaultName)
        {
            // Example: a DateFmt value of "103" maps to "dd/MM/yyyy" and "120" to "yyyy-MM-dd";
            // numbers with no case, such as 8 or 13, fall to the default and give the same empty
            // result as 0.
            switch (DBDateFormatter.GetDBDateFormatNumber(vaultName))
            {
                case 0:
                    return "";

                case 1:
                    return "MM/dd/yy";

                case 2:
                    return "yy.MM.dd";

                case 3:
                    return "dd/MM/yy";

                case 4:
                    return "dd.MM.yy";

                case 5:
                    return "dd-MM-yy";

                case 6:
                    return "dd MMM yy";

                case 7:
                    return "MMM dd, yy";

                case 10:
                    return "MM-dd-yy";

                case 11:
                    return "yy/MM/dd";

                case 12:
                    return "yyMMdd";

                case 100:
                    return "MMM dd yyyy hh:mm tt";

                case 101:
                    return "MM/dd/yyyy";

                case 102:
                    return "yyyy.MM.dd";

                case 103:
                    return "dd/MM/yyyy";

                case 104:
                    return "dd.MM.yyyy";

                case 105:
                    return "dd-MM-yyyy";

                case 106:
                    return "dd MMM yyyy";

                case 107:
                    return "MMM dd, yyyy";

                case 109:
                    return "MMM dd yyyy hh:mm:ss:fff tt";

                case 110:
                    return "MM-dd-yyyy";

                case 111:
                    return "yyy/MM/dd";

                case 112:
                    return "yyyyMMdd";

                case 113:
                    return "dd MMMM yyyy HH:mm:ss:fff";

                case 120:
                    return "yyyy-MM-dd";

                case 121:
                    return "yyyy-MM-dd HH:mm:ss:fff";

                case 126:
                    return "yyyy-MM-ddTHH:mm:ss";

                case 130:
                    return "dd MMM yyyy hh:mm:ss:fff tt";

                case 131:
                    return "dd/MM/yyyy hh:mm:ss.fff tt";

                default:
                    return "";
            }
        }

        internal static int GetDBDateFormatNumber(string vaultName)
        {
            var dBDateFormatNumber = 0;
            // Date Format is stored at username level in registry to suit PDMWorks Enterprise (for desktop app)
            var vaultKey = Registry.CurrentUser.OpenSubKey(string.Format(@"Software\Solidworks\Applications\PDMWorks Enterprise\Vaults\{0}\", vaultName));
            // OpenSubKey returns null when no key exists for this vault, so the number stays 0.
            if (vaultKey != null)
            {
                try
                {
                    // A missing DateFmt value makes GetValue return null, so ToString throws and
                    // the empty catch leaves 0; a non-numeric value makes TryParse write 0. The
                    // finally closes the key on every path.
                    int.TryParse(vaultKey.GetValue("DateFmt").ToString(), out dBDateFormatNumber);
                }
                catch (Exception)
                {
                }
                finally
                {
                    vaultKey.Close();
                }
            }

            return dBDateFormatNumber;
        }
    }
}
