/*
 * Wraps the UrlHelper.Action overloads so that each URL they return passes through FixUrlEncoding,
 * which turns apostrophes into %27 and plus signs into %2B. It also supplies matching decode
 * helpers and an encoder for single route values. DecodeValue applies the same escaping before
 * URL-decoding, so a literal '+' survives decoding instead of becoming a space. Null or empty
 * input passes through FixUrlEncoding, DecodeValue and EncodeValue unchanged, but DecodePath
 * returns an empty string for it.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using EPDMCompanionMVC.Utilities;
using EPDMCompanionMVC.Localization;

namespace EPDMCompanionMVC.Extensions
{

    /// <summary>
    /// URL helpers that keep every "'" and "+" escaped as "%27" and "%2B" in generated URLs.
    /// </summary>
    public static class EncodingExtensions
    {
        public static string GetAction(this UrlHelper helper, string actionName)
        {
            return FixUrlEncoding(helper.Action(actionName));
        }

        public static string GetAction(this UrlHelper helper, string actionName, string controllerName, object routeValues)
        {
            return FixUrlEncoding(helper.Action(actionName, controllerName, routeValues));
        }

        public static string GetAction(this UrlHelper helper, string actionName, string controllerName, RouteValueDictionary routeValues)
        {
            return FixUrlEncoding(helper.Action(actionName, controllerName, routeValues));
        }

        public static string GetAction(this UrlHelper helper, string actionName, object routeValues)
        {
            return FixUrlEncoding(helper.Action(actionName, routeValues));
        }

        public static string GetAction(this UrlHelper helper, string actionName, RouteValueDictionary routeValues)
        {
            return FixUrlEncoding(helper.Action(actionName, routeValues));
        }

        public static string GetAction(this UrlHelper helper, string actionName, string controllerName)
        {
            return FixUrlEncoding(helper.Action(actionName, controllerName));
        }

        public static string GetAction(this UrlHelper helper, string actionName, string controllerName, RouteValueDictionary routeValues, string protocol)
        {
            // This passes null as the host name, so only the protocol differs from the plain
            // controller/route-value overload.
            return FixUrlEncoding(helper.Action(actionName, controllerName, routeValues, protocol, null));
        }

        public static string GetAction(this UrlHelper helper, string actionName, string controllerName, object routeValues, string protocol)
        {
            return FixUrlEncoding(helper.Action(actionName, controllerName, routeValues, protocol));
        }

        public static string GetAction(this UrlHelper helper, string actionName, string controllerName, RouteValueDictionary routeValues, string protocol, string hostName)
        {
            return FixUrlEncoding(helper.Action(actionName, controllerName, routeValues, protocol, hostName));
        }


        internal static string FixUrlEncoding(string url)
        {
            // Null and empty URLs are returned as they are, so callers that pass null get null
            // back rather than an exception.
            if (string.IsNullOrEmpty(url))
            {
                return url;
            }
            // Replacements run in order on the finished URL, for example "a'b+c" becomes
            // "a%27b%2Bc". Percent escapes that are already present are left untouched.
            return url.Replace("\'", "%27").Replace("+", "%2B");

        }
        public static string DecodeValue(this string value)
        {
            // UrlDecode would read '+' as a space, so '+' is escaped first; "a+b%20c" becomes
            // "a%2Bb%20c" and then decodes to "a+b c".
            return HttpUtility.UrlDecode(FixUrlEncoding(value));
        }
        public static string DecodeValue(this UrlHelper helper, string value)
        {
            return DecodeValue(value);
        }

        public static string DecodePath(this string path)
        {
            // Unlike DecodeValue, null also maps to an empty string here.
            if (string.IsNullOrEmpty(path)) { return string.Empty; }
            // Turns a decoded URL path into a backslash path, for example "docs/sub%20a" becomes
            // "docs\sub a".
            return DecodeValue(path).Replace('/', '\\');
        }

        //This function encodes values after doing the route creation.
        public static string EncodeValue(this UrlHelper helper, string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            // UrlHelper.Encode URL-encodes with lowercase hex and encodes spaces as '+', so "a
            // b/c" becomes "a+b%2fc". The replacements restore "/" and turn the spaces into "%20",
            // giving "a%20b/c". A '+' in the input was already encoded as "%2b" and is not
            // affected. The "+" replacement must come after Encode, or real spaces would still end
            // up as '+'.
            return FixUrlEncoding(helper.Encode(input)
                .Replace("%2f", "/")
                .Replace("+", "%20"));
        }
    }
}
