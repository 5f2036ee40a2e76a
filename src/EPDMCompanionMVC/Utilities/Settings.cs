using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using EPDM.Interop.epdm;
using EPDMCompanionMVC.Models;

namespace EPDMCompanionMVC.Utilities
{
    /// <summary>
    /// Site settings. Each member reads the appSettings key of the same name (lists: the key
    /// named in the member's comment), separated by ',' or ';'. A missing or unreadable value
    /// gives the default shown.
    /// </summary>
    public static class Settings
    {
        private static readonly char[] ListSeparators = { ',', ';' };

        public static string DefaultLanguage => GetString("DefaultLanguage", "en");

        public static string HelpPathFormat => GetString("HelpPathFormat", "");

        /// <summary>
        /// A leading '/' or '\' means relative to the site root, otherwise a physical path.
        /// </summary>
        public static string FileUploadPath => GetString("FileUploadPath", "/App_Data/Upload");

        /// <summary>
        /// Site-relative virtual path; it must start with '/' or '\'.
        /// </summary>
        public static string FileTempPath => GetString("FileTempPath", "/temp");

        /// <summary>
        /// Site-relative folder without a leading separator.
        /// </summary>
        public static string GlobalCachePath => GetString("GlobalCachePath", "Cache");

        public static int CacheHashSize => GetInt("CacheHashSize", 16);

        /// <summary>
        /// "session", "user" or anything else (shared); never null.
        /// </summary>
        public static string CacheDependents => GetString("CacheDependents", "");

        /// <summary>
        /// Milliseconds.
        /// </summary>
        public static int PreviewGenerationTimeOut => GetInt("PreviewGenerationTimeOut", 60000);

        public static bool StreamFilePreview => GetBool("StreamFilePreview", false);

        public static bool ShowPreviewNavbar => GetBool("ShowPreviewNavbar", false);

        public static bool AllowDataCardEdit => GetBool("AllowDataCardEdit", true);

        public static string DateFormat => GetString("DateFormat", "yyyy-MM-dd HH:mm:ss");

        /// <summary>
        /// Null when not configured, so the vault's default column set is used.
        /// </summary>
        public static string ColumnSetName => GetString("ColumnSetName", null);

        public static string VaultName => GetString("VaultName", "");

        public static LicenseType DefaultLicenseType
        {
            get
            {
                LicenseType type;
                return Enum.TryParse(GetString("DefaultLicenseType", ""), true, out type) ? type : LicenseType.Web;
            }
        }

        public static bool AllowLicenseChange => GetBool("AllowLicenseChange", false);

        public static bool RememberMeVisible => GetBool("RememberMeVisible", false);

        public static int RememberMeDays => GetInt("RememberMeDays", 30);

        public static bool WindowsLoginEnabled => GetBool("WindowsLoginEnabled", false);

        public static bool AlwaysAllowVersion => GetBool("AlwaysAllowVersion", false);

        public static bool FreeSearch => GetBool("FreeSearch", false);

        public static bool ImplicitSearchWildcards => GetBool("ImplicitSearchWildcards", false);

        public static bool OnlySearchLatestVersion => GetBool("OnlySearchLatestVersion", false);

        /// <summary>
        /// A positive value replaces every page and batch size of the file list.
        /// </summary>
        public static int PaginationSizeOverride => GetInt("PaginationSizeOverride", 0);

        public static bool GridVisibility => GetBool("GridVisibility", false);

        public static bool IsWebApiEnabled => GetBool("IsWebApiEnabled", false);

        /// <summary>
        /// Base URL of the vault Web API server, e.g. "http://server:port/".
        /// </summary>
        public static string WebApiBaseUrl => GetString("WebApiBaseUrl", "");

        /// <summary>
        /// Key VisibleVaults: vault names shown on the login form; "*" or nothing means every
        /// vault view on this machine.
        /// </summary>
        public static List<string> GetVisibleVaults()
        {
            List<string> vaults = GetList("VisibleVaults");
            if (vaults.Count == 0 || vaults.Contains("*"))
            {
                return PDM.Vaults;
            }
            return vaults;
        }

        /// <summary>
        /// Key WindowsLoginVaults: vaults that offer Windows login; "*" means all.
        /// </summary>
        public static List<string> GetWindowsLoginVaults()
        {
            return GetList("WindowsLoginVaults");
        }

        public static bool IsWindowsLoginEnabledForVault(string vault)
        {
            if (!WindowsLoginEnabled)
            {
                return false;
            }
            List<string> vaults = GetWindowsLoginVaults();
            return vaults.Contains("*") || vaults.Contains(vault ?? "", StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Key SearchVariables: card variables searched by the quick search; "*" means all.
        /// </summary>
        public static List<string> GetSearchVariables()
        {
            return GetList("SearchVariables");
        }

        /// <summary>
        /// Key DenyDownloadUsers: user names (or "*") that may not download. Checked against the
        /// user logged in to the given vault.
        /// </summary>
        public static bool DenyDownload(IEdmVault8 vault)
        {
            List<string> users = GetList("DenyDownloadUsers");
            if (users.Count == 0)
            {
                return false;
            }
            if (users.Contains("*"))
            {
                return true;
            }
            IEdmUser5 user = (vault as IEdmUserMgr7)?.GetLoggedInUser();
            // Without a known user the download is refused.
            return user == null || users.Contains(user.Name, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Key DataCardReadOnlyVariables: card variables that may not be edited from the web.
        /// </summary>
        public static bool DataCardCanEdit(string variableName)
        {
            return !GetList("DataCardReadOnlyVariables").Contains(variableName ?? "", StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Display settings for column captions and values.
        /// </summary>
        public static class PropertySettings
        {
            /// <summary>
            /// Key "PropertyAlias.&lt;caption&gt;"; "" when none.
            /// </summary>
            public static string GetAliasOrDefault(string columnCaption)
            {
                return GetString("PropertyAlias." + columnCaption, "");
            }

            /// <summary>
            /// Key "PropertyFormat.&lt;label&gt;": a format string with {0} for the value; the value
            /// unchanged when none.
            /// </summary>
            public static string TransformPropertyValueOrDefault(string columnLabel, string value)
            {
                string format = GetString("PropertyFormat." + columnLabel, null);
                return format == null ? value : string.Format(CultureInfo.InvariantCulture, format, value);
            }
        }

        /// <summary>
        /// Kinds of list row the helpers compare against.
        /// </summary>
        public static class FileType
        {
            public const FileModelType File = FileModelType.File;
        }

        private static string GetString(string key, string defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key];
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value.Trim();
        }

        private static int GetInt(string key, int defaultValue)
        {
            int value;
            return int.TryParse(GetString(key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        private static bool GetBool(string key, bool defaultValue)
        {
            bool value;
            return bool.TryParse(GetString(key, null), out value) ? value : defaultValue;
        }

        private static List<string> GetList(string key)
        {
            string value = GetString(key, "");
            return value.Split(ListSeparators, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToList();
        }
    }
}
