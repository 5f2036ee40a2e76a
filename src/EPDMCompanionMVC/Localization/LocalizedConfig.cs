/*
 * Holds the code, flag URL and help id read from a locale's config.xml, and copies them into a
 * resource tree, a string dictionary or a LocaleInfo. AppendToTree and AppendToDictionary each
 * return the same instance, so CacheLanguageResources calls them as a chain.
 */
using System.Collections.Generic;
using System.Xml;

namespace EPDMCompanionMVC.Localization
{
    public class LocalizedConfig
    {
        private string Code;
        private string FlagUrl;
        private string HelpId;

        private const string LOCALE_CODE = "Locale.Code";
        private const string LOCALE_FLAGURL = "Locale.FlagUrl";
        private const string LOCALE_HELPID = "Locale.HelpId";

        public LocalizedConfig(XmlNode root)
        {
            // Reads attributes of the root's child "locale" element; an absent attribute leaves
            // its field null.
            XmlNode localeNode = root.SelectSingleNode("locale");
            this.Code = GetAttribute(localeNode, "code");
            this.FlagUrl = GetAttribute(localeNode, "flagUrl");
            this.HelpId = GetAttribute(localeNode, "helpId");
        }

        public LocalizedConfig AppendToTree(ResourceTreeNode tree)
        {
            tree.createNode(LOCALE_CODE, this.Code);
            tree.createNode(LOCALE_FLAGURL, this.FlagUrl);
            tree.createNode(LOCALE_HELPID, this.HelpId);
            return this;
        }

        /// <summary>
        /// Dictionary.Add throws if any of the three keys is already present.
        /// </summary>
        public LocalizedConfig AppendToDictionary(Dictionary<string, string> values)
        {
            values.Add(LOCALE_CODE, this.Code);
            values.Add(LOCALE_FLAGURL, this.FlagUrl);
            values.Add(LOCALE_HELPID, this.HelpId);
            return this;
        }

        /// <summary>
        /// Copies only the three config fields; the names, ISOCode and Culture of the LocaleInfo
        /// are left unchanged.
        /// </summary>
        public void CopyToLocaleInfo(LocalizationManager.LocaleInfo info)
        {
            info.Code = this.Code;
            info.FlagUrl = this.FlagUrl;
            info.HelpId = this.HelpId;
        }

        private static string GetAttribute(XmlNode node, string name)
        {
            XmlAttribute attrib = node.Attributes[name];
            if (attrib != null)
            {
                return attrib.Value;
            }
            return null;
        }
    }
}
