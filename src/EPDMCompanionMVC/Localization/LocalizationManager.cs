/*
 * Resolves which language a request uses and serves strings, a resource tree and column sort
 * settings for it from embedded XML resources. The language comes from the lang query string, then
 * the application cookie, then the browser's language list, then Settings.DefaultLanguage.
 * CacheLanguageResources loads each locale's values.xml and config.xml into a flat dictionary, a
 * ResourceTreeNode and a column table, and caches them in EPDMApplicationCache for three days. The
 * public getters read that cache and trigger a load on a miss. String lookups and non-default
 * trees fall back to the default language.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Xml;
using EPDMCompanionMVC.Caching;
using EPDMCompanionMVC.Extensions;
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Utilities;
using EPDM.Interop.epdm;
using System.Globalization;

namespace EPDMCompanionMVC.Localization
{
    public class LocalizationManager
    {
        /// <summary>
        /// Describes one available locale for the language list; GetAvailableLanguages fills it
        /// through loadFromResource.
        /// </summary>
        public class LocaleInfo
        {
            public string ISOCode;
            public string Code;
            public string DefaultName;
            public string NativeName;
            public string FlagUrl;
            public System.Globalization.CultureInfo Culture;
            public string HelpId;

            // Cache JSON to avoid duplicates of json finds
            private string _json;

            /// <summary>
            /// The JSON text is built on the first call and reused afterwards, so field changes
            /// made after that call are not reflected.
            /// </summary>
            public string ToJSON()
            {

                if (string.IsNullOrEmpty(_json))
                {
                    StringBuilder sb = new StringBuilder();
                    _json = ToJSON(sb).ToString();
                }

                return _json;
            }

            /// <summary>
            /// Appends one object with five properties to sb and returns the same builder so calls
            /// can be chained; Culture and HelpId are not written.
            /// </summary>
            public StringBuilder ToJSON(StringBuilder sb)
            {
                return sb.Append("{ ")
                    .AppendJSONValue("code", Code).Append(", ")
                    .AppendJSONValue("ISOCode", ISOCode).Append(", ")
                    .AppendJSONValue("flag", FlagUrl).Append(", ")
                    .AppendJSONValue("default", DefaultName).Append(", ")
                    .AppendJSONValue("native", NativeName).Append(" }");
            }

            /// <summary>
            /// Joins each locale's object into a JSON array with ", " between items; an empty list
            /// gives "[]".
            /// </summary>
            public static string ToJSON(List<LocaleInfo> info)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("[");
                bool firstTimeThrough = true;
                foreach (LocaleInfo item in info)
                {
                    if (firstTimeThrough)
                    {
                        firstTimeThrough = false;
                    }
                    else
                    {
                        sb.Append(", ");
                    }
                    item.ToJSON(sb);
                }
                sb.Append("]");
                return sb.ToString();
            }

            /// <summary>
            /// Each field is looked up among the given code's strings, so the Locale.* entries come
            /// from that locale's config.xml and fall back to the default language like any other
            /// key. ISOCode is overwritten here, and Culture is then built from it.
            /// </summary>
            public void loadFromResource(Dictionary<string, string> values, string code)
            {
                ISOCode = LocalizationManager.GetLocalizedString("Locale.Code", code);
                Culture = new System.Globalization.CultureInfo(ISOCode);
                DefaultName = LocalizationManager.GetLocalizedString("Locale.DefaultName", code);
                NativeName = LocalizationManager.GetLocalizedString("Locale.NativeName", code);
                FlagUrl = LocalizationManager.GetLocalizedString("Locale.FlagUrl", code);
                HelpId = LocalizationManager.GetLocalizedString("Locale.HelpId", code);
            }
        }

        /// <summary>
        /// Maps one localized column heading to its resource id and a sort key selector; QuickSort
        /// works on raw search results, Sort on FileListModel rows.
        /// </summary>
        public class ColumnConfig
        {
            public string ResourceId;
            public string LocalizedName;
            public Func<IEdmSearchResult5, object> QuickSort;
            public Func<FileListModel, object> Sort;

            public ColumnConfig(string resourceId, string localizedName)
            {
                ResourceId = resourceId;
                LocalizedName = localizedName;
            }

            /// <summary>
            /// The compiler picks this overload or the next one from the lambda's parameter type,
            /// so each of the two sets exactly one of QuickSort or Sort.
            /// </summary>
            public ColumnConfig(string resourceId, string localizedName, Func<IEdmSearchResult5, object> sort)
                : this(resourceId, localizedName)
            {
                QuickSort = sort;
            }

            public ColumnConfig(string resourceId, string localizedName, Func<FileListModel, object> sort)
                : this(resourceId, localizedName)
            {
                Sort = sort;
            }
        }

        public const string LOCALE_QUERYSTRING = "lang";
        public const string OLDLANG_QUERYSTRING = "oldLang";
        /// <summary>
        /// The locale is stored as the "loc" subkey inside this single application cookie.
        /// </summary>
        public const string APP_COOKIE = "EPDM";
        public const string LOCALE_COOKIE = "loc";

        private const string CONFIG_FILE_NAME = "config.xml";
        private const string CONFIG_CACHE_PREFIX = "config_";
        /// <summary>
        /// Cache keys are these prefixes followed by the locale code, e.g. "locale_de" for the
        /// strings and tree and "locale_col_de" for the column table.
        /// </summary>
        private const string LOCALE_CACHE_PREFIX = "locale_";
        private const string LOCALE_COLUMN_CACHE_PREFIX = "locale_col_";
        /// <summary>
        /// Embedded resource names follow the pattern top-level namespace, then "Locale", then the
        /// locale with '-' turned into '_', then the file name, all joined by dots.
        /// </summary>
        private const string LOCALE_ROOT_FOLDER_NAME = "Locale";
        private const string LOCALE_FILE_NAME = "values.xml";

        private const string LOCALE_STRING_ELEMENT_NAME = "string";
        private const string LOCALE_STRING_ELEMENT_KEY_ATTRIB = "name";

        /// <summary>
        /// Returned by GetLocalizedString when neither the requested language nor the default
        /// language has the key.
        /// </summary>
        private const string ERROR_KEY_NOT_FOUND = "[Error: Key Not Found]";

        /// <summary>
        /// Set lazily by DefaultLocaleTree, or directly when CacheLanguageResources loads the
        /// default language; non-default trees merge from it.
        /// </summary>
        private static ResourceTreeNode _DefaultLocaleTree;
        private static IDictionary<string, EdmLangCode> _lanCodes;
        /// <summary>
        /// Filled once by GetAvailableLanguages and then shared for the life of the process.
        /// </summary>
        private static List<LocaleInfo> _languages;

        private static ResourceTreeNode DefaultLocaleTree
        {
            get
            {
                if (_DefaultLocaleTree == null)
                {
                    _DefaultLocaleTree = GetResourceTree(Settings.DefaultLanguage);
                }
                return _DefaultLocaleTree;
            }
        }


        /// <summary>
        /// Evaluated on every access, so the result can differ between requests; outside a request
        /// (no HttpContext) it is always the default language.
        /// </summary>
        public static string LanguageCode
        {
            get
            {
                string lang = null;

                if (HttpContext.Current != null)
                {
                    // A query string value wins even when it names a language with no resources;
                    // lookups for it then fall back to the default language.
                    lang = HttpContext.Current.Request.QueryString[LOCALE_QUERYSTRING];
                    if (string.IsNullOrEmpty(lang))
                    {
                        lang = GetLocaleCookie();
                        if (string.IsNullOrEmpty(lang))
                        {
                            lang = GetBrowserLanguage();
                        }
                    }
                }

                if (!string.IsNullOrEmpty(lang))
                {
                    return lang;
                }
                else
                {
                    return Settings.DefaultLanguage;
                }
            }
        }

        /// <summary>
        /// Callback fed each key and text pair while a values.xml is read; CacheLanguageResources
        /// combines several handlers into one.
        /// </summary>
        protected delegate void ParseResource(string key, string value);

        /// <summary>
        /// Maps the current language to the PDM API language enum; a code missing from the table,
        /// such as "en-US" passed in the query string, yields default(EdmLangCode).
        /// </summary>
        public static EdmLangCode PDMLanguageCode
        {
            get
            {
                var PDMLanguage = default(EdmLangCode);
                // The table is built on first access and kept for later calls.
                if (_lanCodes == null)
                {
                    _lanCodes = new Dictionary<string, EdmLangCode>();
                    _lanCodes.Add("en", EdmLangCode.EdmLang_Dflt);
                    _lanCodes.Add("cs", EdmLangCode.EdmLang_Cs);
                    _lanCodes.Add("de", EdmLangCode.EdmLang_De);
                    _lanCodes.Add("es", EdmLangCode.EdmLang_Es);
                    _lanCodes.Add("fr", EdmLangCode.EdmLang_Fr);
                    _lanCodes.Add("it", EdmLangCode.EdmLang_It);
                    _lanCodes.Add("ja", EdmLangCode.EdmLang_Ja);
                    _lanCodes.Add("ko", EdmLangCode.EdmLang_Ko);
                    _lanCodes.Add("pl", EdmLangCode.EdmLang_Pl);
                    _lanCodes.Add("pt", EdmLangCode.EdmLang_Pt);
                    _lanCodes.Add("ru", EdmLangCode.EdmLang_Ru);
                    _lanCodes.Add("tr", EdmLangCode.EdmLang_Tr);
                    _lanCodes.Add("zht", EdmLangCode.EdmLang_Zh_Tw);
                    _lanCodes.Add("zhs", EdmLangCode.EdmLang_Zh);
                }
                _lanCodes.TryGetValue(LanguageCode, out PDMLanguage);
                return PDMLanguage;
            }
        }

        #region Methods

        /// <summary>
        /// Requires a current HTTP response; writes a fresh EPDM cookie holding only this subkey,
        /// expiring one year from now.
        /// </summary>
        public static void SetLocaleCookie(String lang)
        {
            var cookie = new HttpCookie(APP_COOKIE);
            cookie[LOCALE_COOKIE] = lang;
            cookie.Expires = DateTime.Now.AddYears(1);

            HttpContext.Current.Response.Cookies.Add(cookie);
        }

        public static string GetLocaleCookie()
        {
            // Reads the value that SetLocaleCookie stores inside the application cookie.
            var cookie = HttpContext.Current.Request.Cookies[APP_COOKIE];
            // A missing cookie or a missing subkey both yield null.
            if (cookie != null)
            {
               return Convert.ToString(cookie[LOCALE_COOKIE]);
            }

            return null;
        }

        /// <summary>
        /// Walks the browser's preferred languages in order and returns the two-letter code of the
        /// first one that has an available locale, e.g. "fr-CA" yields "fr" when a locale with Code
        /// "fr" exists. Returns null if nothing matches or the browser sent no list.
        /// </summary>
        public static string GetBrowserLanguage()
        {
            System.Globalization.CultureInfo ci = null;
            string[] langs = HttpContext.Current.Request.UserLanguages;

            if (langs == null)
                return null;

            if (langs.Length >= 1)
            {
                try
                {
                    // The first call here also loads and caches the strings of every embedded
                    // locale.
                    List<LocaleInfo> locales = GetAvailableLanguages();
                    foreach (string lang in langs)
                    {
                        // An unknown culture name is skipped, so later languages in the list are
                        // still tried.
                        try
                        {
                            ci = new System.Globalization.CultureInfo(lang);
                        }
                        catch (System.Globalization.CultureNotFoundException)
                        {
                            continue;
                        }
                        // Only locale codes equal to a two-letter ISO language name can match, so
                        // region parts of browser languages are ignored.
                        if (locales.Find(l => l.Code == ci.TwoLetterISOLanguageName) != null)
                        {
                            return ci.TwoLetterISOLanguageName;
                        }
                    }
                }
                catch (System.Globalization.CultureNotFoundException)
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Loads all of the available language resources from the file system using reflection.
        /// </summary>
        /// <returns>List of available languages</returns>
        public static List<LocaleInfo> GetAvailableLanguages()
        {
            // Every caller gets the same list instance, so a change made to it is seen by all
            // callers.
            if(_languages != null)
            {
                return _languages;
            }

            // Define what a Locale name looks like
            string STRING_CONTAINS = GetResourceNamespace() + ".Locale.";
            // Matching names look like "EPDMCompanionMVC.Locale.de.config.xml"; the text between
            // the prefix and the next '.' is the locale code.
            string STRING_POST = ".config.xml";

            // The list is filled before it is shared, so no caller sees it part built.
            List<LocaleInfo> languages = new List<LocaleInfo>();
            Assembly asmbly = Assembly.GetAssembly(typeof(LocalizationManager));
            foreach (string n in asmbly.GetManifestResourceNames())
            {
                // Test to see if the file name is in the correct format
                if (n.StartsWith(STRING_CONTAINS) && n.EndsWith(STRING_POST))
                {
                    LocaleInfo info = new LocaleInfo();
                    // index is the code's length: in "EPDMCompanionMVC.Locale.de.config.xml" the
                    // next '.' sits two characters after the prefix, so Code becomes "de".
                    int index = n.IndexOf('.', STRING_CONTAINS.Length) - STRING_CONTAINS.Length;
                    info.Code = n.Substring(STRING_CONTAINS.Length, index);
                    info.ISOCode = n;
                    // Loads and caches this locale's strings before loadFromResource reads its
                    // Locale.* entries.
                    Dictionary<string, string> values = GetResourceDictionary(info.Code);
                    info.loadFromResource(values, info.Code);
                    languages.Add(info);
                }
            }
            _languages = languages;
            return _languages;
        }

        /// <summary>
        /// Returns null when the locale has no strings, so nothing could be cached.
        /// </summary>
        public static string GetLocaleJSON(string lang)
        {
            ResourceTreeNode resourceTree = GetResourceTree(lang);
            if (resourceTree != null)
            {
                return ResourceTreeNode.ChildrenToJSON(resourceTree);
            }
            return null;
        }

        /// <summary>
        /// Get the locale string value of the locale key.
        /// </summary>
        /// <param name="key">Locale resource key.</param>
        /// <returns></returns>
        public static string GetLocalizedString(string key)
        {
            // Uses the current request's language.
            return GetLocalizedString(key, LanguageCode);
        }

        public static bool TryLocalizedString(string key, out string value)
        {
            return TryLocalizedString(key, LanguageCode, out value);
        }

        /// <summary>
        /// Retrieves the sort function based on the key based in from the UI
        /// </summary>
        /// <param name="key">Locale column key (Columns.CheckedOut).</param>
        /// <returns></returns>
        public static Func<object, object> GetColumnSort(string key)
        {
            // The key is matched against the column table, whose keys are the localized column
            // headings plus "default"; an unknown key returns null.
            ColumnConfig col = GetColumnConfig(key, LanguageCode);
            if (col != null)
                return col.QuickSort == null ? (Func<object, object>)(m => col.Sort((FileListModel)m)) : (m => col.QuickSort((IEdmSearchResult5)m));
            return null;
        }

        public static ColumnConfig GetColumnConfig(string key)
        {
            return GetColumnConfig(key, LanguageCode);
        }

        /// <summary>
        /// Loads the locale on a cache miss; the result is still null when the locale has no
        /// values.xml strings.
        /// </summary>
        public static Dictionary<string, ColumnConfig> GetColumnCache(string locale)
        {
            string cacheName = GetColumnCacheName(locale);
            Dictionary<string, ColumnConfig> value = (Dictionary<string, ColumnConfig>)EPDMApplicationCache.GetValue(cacheName);

            if (value == null)
            {
                CacheLanguageResources(locale);
                value = (Dictionary<string, ColumnConfig>)EPDMApplicationCache.GetValue(cacheName);
            }

            return value;
        }

        public static ColumnConfig GetColumnConfig(string key, string locale)
        {
            var columnCollection = GetColumnCache(locale);
            // A missing key yields a default pair, so Value and therefore the result are null.
            var column = columnCollection.FirstOrDefault(item => { return item.Key == key; });
            return column.Value;
        }

        /// <summary>
        /// Reverse lookup from a localized heading to its resource id, e.g. "Columns.Size". Reads
        /// the cache only, and returns null if the locale is not loaded or no heading matches.
        /// </summary>
        public static string GetColumnSortResourceIdByValue(string value, string locale)
        {
            object values = EPDMApplicationCache.GetValue(GetColumnCacheName(locale));
            if (values != null)
            {
                var ret = ((Dictionary<string,ColumnConfig>)values).FirstOrDefault(item => { return item.Value.LocalizedName == value; });
                if(ret.Value != null)
                {
                    return ret.Value.ResourceId;
                }
            }
            return null;
        }

        /// <summary>
        /// Translates a sort column heading between languages: the heading is mapped to its
        /// resource id in the old locale, and that id is looked up in the new locale. Returns null
        /// when the old locale has no matching heading.
        /// </summary>
        public static string GetNewSortByOldLocale(string columnName, string oldLocale, string newLocale)
        {
            var columnCollection = GetColumnCache(oldLocale);
            if (columnCollection != null)
            {
                var column = columnCollection.FirstOrDefault(item => { return item.Value.LocalizedName == columnName; });
                if(column.Value != null)
                {
                    return GetLocalizedString(column.Value.ResourceId, newLocale);
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Get the locale string value of the locale key for the specified locale.
        /// </summary>
        /// <param name="key">Locale resource key.</param>
        /// <param name="locale">Locale</param>
        /// <returns></returns>
        public static string GetLocalizedString(string key, string locale)
        {
            // The locale's dictionary is not merged with the default one, so a key missing from it
            // is looked up in the default language's dictionary instead.
            Dictionary<string, string> values = GetResourceDictionary(locale);
            if (values == null || !values.ContainsKey(key))
            {
                values = GetResourceDictionary(Settings.DefaultLanguage);
            }

            if (values.ContainsKey(key))
            {
                return values[key];
            }
            else
            {
                // Callers get this marker text, not an exception.
                return ERROR_KEY_NOT_FOUND;
            }
        }

        /// <summary>
        /// Same fallback as GetLocalizedString, but a miss is reported as false with value set to
        /// null.
        /// </summary>
        public static bool TryLocalizedString(string key, string locale, out string value)
        {
            Dictionary<string, string> values = GetResourceDictionary(locale);
            value = null;
            if (values == null || !values.ContainsKey(key))
            {
                values = GetResourceDictionary(Settings.DefaultLanguage);
            }

            if (values.ContainsKey(key))
            {
                value = values[key];
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Get the resource tree data structure for the language
        /// </summary>
        /// <param name="locale">Language we are requesting</param>
        /// <returns>Resource Tree data structure for the language</returns>
        public static ResourceTreeNode GetResourceTree(string locale)
        {
            // A hit is returned directly. On a miss the locale is loaded and the cache read again,
            // which is still null when the locale has no strings.
            ResourceTreeNode tree = GetCachedResourceTree(locale);
            if (tree != null)
            {
                return tree;
            }

            CacheLanguageResources(locale);
            return GetCachedResourceTree(locale);
        }

        /// <summary>
        /// Same load-on-miss pattern as GetResourceTree, reading the dictionary half of the cached
        /// pair.
        /// </summary>
        public static Dictionary<string, string> GetResourceDictionary(string locale)
        {
            if (GetCachedResourceDictionary(locale) == null)
            {
                CacheLanguageResources(locale);
            }

            return GetCachedResourceDictionary(locale);
        }

        protected static string GetResourceNamespace()
        {
            return GetTopLevelNamespace(typeof(LocalizationManager));
        }

        protected static string GetCacheName(string locale)
        {
            return LOCALE_CACHE_PREFIX + locale;
        }

        protected static string GetConfigCacheName(string locale)
        {
            return CONFIG_CACHE_PREFIX + locale;
        }

        protected static string GetColumnCacheName(string locale)
        {
            return LOCALE_COLUMN_CACHE_PREFIX + locale;
        }

        /// <summary>
        /// "EPDMCompanionMVC.Localization" gives "EPDMCompanionMVC"; a type in the global namespace
        /// gives "".
        /// </summary>
        protected static string GetTopLevelNamespace(Type t)
        {
            string ns = t.Namespace ?? "";
            int end = ns.IndexOf('.');
            if (end != -1)
            {
                return ns.Substring(0, end);
            }
            return ns;
        }

        protected static string GetLocalizedString(ResourceTreeNode resourceTree, string key)
        {
            return resourceTree.GetValue(key);
        }

        /// <summary>
        /// The dictionary and the tree share one cache entry, a pair stored under "locale_" plus
        /// the locale.
        /// </summary>
        protected static ResourceTreeNode GetCachedResourceTree(string locale)
        {
            object value = EPDMApplicationCache.GetValue(GetCacheName(locale));
            if (value != null)
            {
                return ((Tuple<Dictionary<string, string>, ResourceTreeNode>)value).Item2;
            }
            return null;
        }

        protected static Dictionary<string, string> GetCachedResourceDictionary(string locale)
        {
            object value = EPDMApplicationCache.GetValue(GetCacheName(locale));
            if (value != null)
            {
                return ((Tuple<Dictionary<string, string>, ResourceTreeNode>)value).Item1;
            }
            return null;
        }

        protected static Stream LoadLanguageResourceFile(string locale)
        {
            Assembly asmbly = Assembly.GetExecutingAssembly();
            // e.g. "en-US" becomes "EPDMCompanionMVC.Locale.en_US.values.xml";
            // GetManifestResourceStream returns null when no such resource is embedded.
            string fileName = GetResourceNamespace() + ".Locale." + locale.Replace('-', '_') + "." + LOCALE_FILE_NAME;
            return asmbly.GetManifestResourceStream(fileName);
        }

        protected static Stream LoadLanguageConfigFile(string locale)
        {
            Assembly asmbly = Assembly.GetExecutingAssembly();
            string fileName = GetResourceNamespace() + ".Locale." + locale.Replace('-', '_') + "." + CONFIG_FILE_NAME;
            return asmbly.GetManifestResourceStream(fileName);
        }

        /// <summary>
        /// Reads the locale's config.xml. The stream is disposed whether loading succeeds or not,
        /// and any load error is rethrown with the locale in its message.
        /// </summary>
        protected static LocalizedConfig ParseLanguageConfig(string locale)
        {
            Stream stream = LoadLanguageConfigFile(locale);

            XmlDocument doc = new XmlDocument();
            // Stops the document from resolving external resources while it loads.
            doc.XmlResolver = null;
            try
            {
                doc.Load(stream);

            }
            catch (Exception ex)
            {
                throw new Exception("Load failed for locale " + locale, ex);
            }
            finally
            {
                if (stream != null)
                {
                    stream.Dispose();
                }
            }

            return new LocalizedConfig(doc.DocumentElement);
        }

        /// <summary>
        /// Builds all three per-locale structures in one pass over values.xml, adds the config.xml
        /// entries, links the tree to the default language and caches the results. A duplicate key
        /// in values.xml, or two column keys with the same text, makes Dictionary.Add throw, and
        /// then nothing is cached.
        /// </summary>
        protected static void CacheLanguageResources(string locale)
        {
            ResourceTreeNode localeTree = null;
            Dictionary<string, string> localeDict = null;
            Dictionary<string, ColumnConfig> columnSorts = null;
            // The three handlers form one multicast delegate and run in subscription order for
            // each string: tree, then dictionary, then column table.
            ParseResource createDelegate = (key, value) =>
            {
                if (localeTree == null)
                {
                    localeTree = ResourceTreeNode.CreateTree(locale, key, value);
                }
                else
                {
                    localeTree.createNode(key, value);
                }
            };

            createDelegate += (key, value) =>
            {
                if (localeDict == null)
                {
                    localeDict = new Dictionary<string, string>();
                    localeDict.Add(key, value);
                }
                else
                {
                    localeDict.Add(key, value);
                }
            };

            createDelegate += (key, value) =>
            {
                ColumnConfig column;
                // The first string also seeds a "default" column that sorts search results by
                // name.
                if (columnSorts == null)
                {
                    columnSorts = new Dictionary<string, ColumnConfig>();
                    column = new ColumnConfig("default", "default");
                    column.QuickSort = (m) => { return m.Name; };
                    columnSorts.Add("default", column);
                }
                // Only these seven keys become columns, each keyed by its localized text;
                // DaysInState is the only one that sorts FileListModel rows rather than raw search
                // results.
                switch (key)
                {
                    case "Columns.Name":
                        column = new ColumnConfig(key, value);
                        column.QuickSort = (m) => { return m.Name; };
                        columnSorts.Add(value, column);
                        break;
                    case "Columns.CheckedOut":
                        columnSorts.Add(value, new ColumnConfig(key, value, (IEdmSearchResult5 m) => { return m.LockedByUserName; }));
                        break;
                    case "Columns.Size":
                        columnSorts.Add(value, new ColumnConfig(key, value, (IEdmSearchResult5 m) => { return m.FileSize; }));
                        break;
                    case "Columns.DaysInState":
                        columnSorts.Add(value, new ColumnConfig(key, value, (FileListModel m) => { return m.DaysInState; }));
                        break;
                    case "Columns.Modified":
                        columnSorts.Add(value, new ColumnConfig(key, value, (IEdmSearchResult5 m) => { return m.FileDate; }));
                        break;
                    case "Columns.Version":
                        column = new ColumnConfig(key, value);
                        column.QuickSort = (m) => { return m.Version; };
                        columnSorts.Add(value, column);
                        break;
                    case "Columns.State":
                        columnSorts.Add(value, new ColumnConfig(key, value, (IEdmSearchResult5 m) => { return m.StateName; }));
                        break;
                }
            };

            ParseResourceFile(locale, createDelegate);
            // Nothing is cached for a locale with no strings, so its lookups fall back to the
            // default language.
            if (localeTree == null)
            {
                return;
            }
            // Runs only after values.xml produced strings. The Locale.Code, Locale.FlagUrl and
            // Locale.HelpId entries are added here, so if values.xml defines any of them,
            // AppendToDictionary throws.
            LocalizedConfig config = ParseLanguageConfig(locale);
            config.AppendToTree(localeTree)
                .AppendToDictionary(localeDict);

            if (Settings.DefaultLanguage == locale)
            {
                _DefaultLocaleTree = localeTree;
            }
            else
            {
                // Reading DefaultLocaleTree may first load and cache the default language.
                localeTree.Merge(DefaultLocaleTree);
            }

            Tuple<Dictionary<string, string>, ResourceTreeNode> value = new Tuple<Dictionary<string, string>, ResourceTreeNode>(localeDict, localeTree);
            // Store the cached value for 3 days
            EPDMApplicationCache.SetValue(GetCacheName(locale), value, new TimeSpan(3, 0, 0, 0));
            // Both entries get the same lifetime; once they expire, the next lookup reloads the
            // locale.
            EPDMApplicationCache.SetValue(GetColumnCacheName(locale), columnSorts, new TimeSpan(3, 0, 0, 0));
        }

        /// <summary>
        /// Passes each string element's name attribute and text to createDelegate in document
        /// order; other elements are passed over.
        /// </summary>
        protected static void ParseResourceFile(string locale, ParseResource createDelegate)
        {
            Stream stream = LoadLanguageResourceFile(locale);
            // A locale with no embedded resource parses nothing.
            if (stream == null)
            {
                return;
            }

            // XmlResolver is cleared so the reader does not fetch external references in the file.
            using (XmlReader reader = new XmlTextReader(stream) { XmlResolver = null })
            {
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            if (reader.Name == LOCALE_STRING_ELEMENT_NAME)
                            {
                                // Get the attributes
                                string key = reader.GetAttribute(LOCALE_STRING_ELEMENT_KEY_ATTRIB);
                                // Move to the element value in the xml doc; an empty element has
                                // none and is not read past
                                createDelegate(key, reader.IsEmptyElement || !reader.Read() ? string.Empty : reader.Value);
                            }
                            break;
                    }
                }
            }
        }

        #endregion
    }
}
