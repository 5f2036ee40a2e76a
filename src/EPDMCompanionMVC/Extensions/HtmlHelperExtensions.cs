/*
 * Reads strings from LocalizationManager and wraps them as MvcHtmlString for views. GetRawString
 * puts a visible marker in place of keys that have no text, while the FormatString overloads
 * return the looked-up value unformatted when it is null or empty. None of these helpers
 * HTML-encodes the text.
 */
using System.Web;
using System.Web.Mvc;
using EPDMCompanionMVC.Localization;

namespace EPDMCompanionMVC.Extensions
{
    public static class HtmlHelperExtensions
    {
        /// <summary>
        /// Marker shown in the page when a localization key yields null or empty text, so missing
        /// translations are easy to spot.
        /// </summary>
        public const string STRING_NOT_FOUND = "!!! STRING NOT FOUND !!!";
        public static string GetRawString(this HtmlHelper helper, string key)
        {
            var str = LocalizationManager.GetLocalizedString(key);
            if (string.IsNullOrEmpty(str))
            {
                return STRING_NOT_FOUND; ;
            }
            return str;
        }

        public static MvcHtmlString GetString(this HtmlHelper helper, string key)
        {
            return new MvcHtmlString(GetRawString(helper, key));
        }

        public static MvcHtmlString ConvertString(this HtmlHelper helper, string value)
        {
            // The value is wrapped as it is, so any markup in it is rendered as HTML, not shown as
            // text.
            return new MvcHtmlString((value));
        }

        public static MvcHtmlString FormatString(this HtmlHelper helper, string key, string[] args)
        {
            var str = LocalizationManager.GetLocalizedString(key);
            // A missing key yields an empty or null string rather than STRING_NOT_FOUND; otherwise
            // the text's {0}, {1}… placeholders are filled from args.
            return string.IsNullOrEmpty(str) ? new MvcHtmlString(str) : new MvcHtmlString(string.Format(str, args));
        }

        public static MvcHtmlString FormatString(this HtmlHelper helper, string key, string arg0)
        {
            // Same rule as the array overload, with a single argument for {0}.
            var str = LocalizationManager.GetLocalizedString(key);
            return string.IsNullOrEmpty(str) ? new MvcHtmlString(str) : new MvcHtmlString(string.Format(str, arg0));
        }
    }
}
