/*
 * Builds JavaScript and JSON fragments by hand in a StringBuilder. Each method writes one "name":
 * value pair or one namespace declaration and returns the builder so calls can be chained. No
 * commas or braces are added between pairs, so the caller must insert separators. Only string
 * values are quoted and JavaScript-escaped.
 */
using System.Security.Policy;
using System.Text;
using System.Web;

namespace EPDMCompanionMVC.Extensions
{
    public static class StringBuilderExtensions {
        public static StringBuilder AppendJSONValue(this StringBuilder sb, int index, string value)
        {
            // The integer index is used as a quoted key, for example 3 and "x" give "3": "x". The
            // value's quotes and control characters are escaped by JavaScriptStringEncode.
            sb.AppendFormat("\"{0}\": \"{1}\"", index, HttpUtility.JavaScriptStringEncode(value));
            return sb;
        }
        public static StringBuilder AppendJSONValue(this StringBuilder sb, string name, string value)
        {
            sb.AppendFormat("\"{0}\": \"{1}\"", name, HttpUtility.JavaScriptStringEncode(value));
            return sb;
        }
        public static StringBuilder AppendJSONValue(this StringBuilder sb, string name, int value)
        {
            // Numbers are written without quotes, so they stay numeric in JSON.
            sb.AppendFormat("\"{0}\": {1}", name, value);
            return sb;
        }
        public static StringBuilder AppendJSONValue(this StringBuilder sb, string name, decimal value)
        {
            sb.AppendFormat("\"{0}\": {1}", name, value);
            return sb;
        }
        public static StringBuilder AppendJSONValue(this StringBuilder sb, string name, double value)
        {
            sb.AppendFormat("\"{0}\": {1}", name, value);
            return sb;
        }
        public static StringBuilder AppendNamespace(this StringBuilder sb, string name)
        {
            // The doubled braces are format escapes; "app" yields "var app = app || {};", which
            // keeps an existing object and otherwise creates an empty one.
            sb.AppendFormat("var {0} = {0} || {{}};", name);
            return sb;
        }

    }
}
