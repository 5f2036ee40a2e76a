/*
 * Holds a per-instance cache of localized strings and a CultureInfo built on first use from the
 * localized "Locale.Code" value, for subclasses to share.
 */
using EPDMCompanionMVC.Localization;
using System.Collections.Generic;
using System.Globalization;

namespace EPDMCompanionMVC.Services.DataCard
{
    public class LocalizedBase
    {
        protected Dictionary<string, string> cache = new Dictionary<string, string>();

        private CultureInfo _culture;
        protected CultureInfo Culture
        {
            get
            {
                if (_culture == null)
                {
                    _culture = new CultureInfo(LocalizationManager.GetLocalizedString("Locale.Code"));
                }
                return _culture;
            }
        }

        /// <summary>
        /// Each key is fetched from LocalizationManager only once per instance; later calls return
        /// the cached text.
        /// </summary>
        public string GetString(string key)
        {
            string localized;
            if (cache.TryGetValue(key, out localized))
            {
                return localized;
            }
            localized = LocalizationManager.GetLocalizedString(key);
            cache.Add(key, localized);
            return localized;
        }
    }
}
