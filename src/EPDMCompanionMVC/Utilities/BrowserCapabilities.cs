/*
 * Classifies a browser from its user-agent text and sets SupportsSandbox, CompatibilityMode and
 * BrowserBase. Either constructor fills Browser and the lower-cased Agent, then assessBrowser
 * reads the Is* properties in a fixed order and stops at the first true one. Each Is* property
 * runs its substring tests once, caches the answer in a nullable field and may write the shared
 * fields as a side effect. A caller that later reads another Is* property for the first time can
 * therefore overwrite what assessBrowser set.
 */
namespace EPDMCompanionMVC.Utilities
{
    using System.Collections;
    using System.Text.RegularExpressions;
    using System.Web;

    public class BrowserCapabilities
    {
        /// <summary>
        /// This path builds Browser from the agent's own Firefox or MSIE version token (0 when
        /// there is none) and leaves browserLower unset.
        /// </summary>
        public BrowserCapabilities(string userAgent)
        {
            this.Agent = userAgent;
            // Runs on the already lower-cased Agent, so "Firefox/27.0" yields group 1 "firefox"
            // and group 2 "27", and "MSIE 7.0" yields "msie" and "7".
            var version = Regex.Match(this.Agent, @"(firefox|msie)[/ ](\d+)");
            // With no match, browser is empty and majorversion is "0", so MajorVersion still has a
            // number to read and every version comparison sees 0.
            var capabilities = new Hashtable() { { "browser", version.Groups[1].Value }, { "majorversion", version.Success ? version.Groups[2].Value : "0" } };
            this.Browser = new HttpBrowserCapabilitiesWrapper(new HttpBrowserCapabilities() { Capabilities = capabilities });
            this.assessBrowser();
        }

        public BrowserCapabilities(HttpRequestBase request)
        {
            // Version data comes from ASP.NET's own browser detection for the request, while the
            // substring tests still run on the raw agent text.
            this.Browser = request.Browser;
            this.Agent = request.UserAgent;
            this.browserLower = this.Browser.Browser.ToLower();
            this.assessBrowser();
        }

        public string Agent
        {
            get => this._agent;
            // Stored lower-cased so the lower-case constants below match; a missing agent is
            // stored empty.
            set => this._agent = (value ?? "").ToLower();
        }

        public bool IsAndroid
        {
            get
            {
                if (!this._isAndroid.HasValue)
                {
                    if (this.SetBrowserBaseFromAgent(BROWSER_ANDROID))
                    {
                        this.SupportsSandbox = true;
                        this._isAndroid = true;
                    }
                    else
                        this._isAndroid = false;
                }
                return this._isAndroid.Value;
            }
        }

        public bool IsChrome
        {
            get
            {
                if (!this._isChrome.HasValue)
                {
                    if (this.SetBrowserBaseFromAgent(BROWSER_CHROME))
                    {
                        this.SupportsSandbox = true;
                        this._isChrome = true;
                    }
                    else if (this.SetBrowserBaseFromAgent(BROWSER_CHROME_IOS))
                    {
                        this.SupportsSandbox = true;
                        this._isChrome = true;
                    }
                    else
                        this._isChrome = false;
                }
                return this._isChrome.Value;
            }
        }

        public bool IsFirefox
        {
            get
            {
                if (!this._isFirefox.HasValue)
                {
                    if (this.SetBrowserBaseFromAgent(BROWSER_FIREFOX))
                    {
                        // The cut-off is 28: "firefox/27" from the agent constructor gives
                        // MajorVersion 27 and SupportsSandbox false, and "firefox/28" gives true.
                        if (this.Browser.MajorVersion >= 28)
                            this.SupportsSandbox = true;
                        else
                            this.SupportsSandbox = false;
                        this._isFirefox = true;
                    }
                    else
                        this._isFirefox = false;
                }
                return this._isFirefox.Value;
            }
        }

        public bool IsIE
        {
            get
            {
                if (!this._isIE.HasValue)
                {
                    // Tested before the plain "ie" token: an agent containing "rv:1" is classed as
                    // IE with no version check, sandbox on and compatibility mode off.
                    if (this.SetCompatibleBrowser(BROWSER_IE11))
                    {
                        this._isIE = true;
                        this.SupportsSandbox = true;
                        this.CompatibilityMode = false;
                    }
                    else if (this.SetBrowserBaseFromAgent(BROWSER_IE))
                    {
                        this._isIE = true;
                        // Version 9 or lower counts as compatibility mode only when "trident/6.0"
                        // or "trident/7.0" also appears; "msie 7.0" with "trident/6.0" gives
                        // CompatibilityMode and SupportsSandbox true and BrowserBase
                        // "trident/6.0", while without either token both are false and BrowserBase
                        // stays "ie".
                        if (this.Browser.MajorVersion <= 9)
                        {
                            var IsCompatible = this.SetCompatibleBrowser(BROWSER_TRIDENT_IE10) || this.SetCompatibleBrowser(BROWSER_TRIDENT_IE11);
                            this.CompatibilityMode = IsCompatible;
                            this.SupportsSandbox = IsCompatible;
                        }
                        else
                            this.SupportsSandbox = true;
                    }
                    else
                    {
                        this._isIE = false;
                        this.SupportsSandbox = false;
                    }
                }
                return this._isIE.Value;
            }
        }

        public bool IsMac
        {
            get
            {
                if (!this._isMac.HasValue)
                {
                    if (this.SetBrowserBaseFromAgent(DEVICE_MAC))
                    {
                        this.SupportsSandbox = true;
                        this._isMac = true;
                    }
                    else
                        this._isMac = false;
                }
                return this._isMac.Value;
            }
        }

        public bool IsOpera
        {
            get
            {
                if (!this._isOpera.HasValue)
                {
                    // "opera mini" must be tested first because it contains "opera"; Mini gets
                    // SupportsSandbox false and other Opera agents get true.
                    if (this.SetBrowserBaseFromAgent(BROWSER_OPERA_MINI))
                    {
                        this.SupportsSandbox = false;
                        this._isOpera = true;
                    }
                    else if (this.SetBrowserBaseFromAgent(BROWSER_OPERA))
                    {
                        this.SupportsSandbox = true;
                        this._isOpera = true;
                    }
                    else
                        this._isOpera = false;
                }
                return this._isOpera.Value;
            }
        }

        public bool IsSafari
        {
            get
            {
                if (!this._isSafari.HasValue)
                {
                    // "safari" alone is not enough; a Mac or iOS device token must also appear,
                    // and since each successful test overwrites BrowserBase the device token wins.
                    // The sample agent beside BrowserBase passes no earlier test in assessBrowser
                    // and ends here with BrowserBase "iphone" and SupportsSandbox true.
                    if (this.SetBrowserBaseFromAgent(BROWSER_SAFARI) && (this.SetBrowserBaseFromAgent(DEVICE_MAC) || this.SetBrowserBaseFromAgent(DEVICE_IPAD) || this.SetBrowserBaseFromAgent(DEVICE_IPOD) || this.SetBrowserBaseFromAgent(DEVICE_IPHONE)))
                    {
                        this.SupportsSandbox = true;
                        this._isSafari = true;
                    }
                    else
                        this._isSafari = false;
                }
                return this._isSafari.Value;
            }
        }

        public bool IsIOSMobile
        {
            get
            {
                if (!this._isIOSMobile.HasValue)
                {
                    // Agent is already lower case; unlike the other checks, this one sets neither
                    // BrowserBase nor SupportsSandbox.
                    var agent = this.Agent.ToLower();
                    if (agent.Contains(DEVICE_IPHONE) || agent.Contains(DEVICE_IPAD) || agent.Contains(DEVICE_IPOD))
                        this._isIOSMobile = true;
                    else
                        this._isIOSMobile = false;
                }
                return this._isIOSMobile.Value;
            }
        }

        public const string BROWSER_IE = "ie";
        public const string BROWSER_IE11 = "rv:1";
        public const string BROWSER_TRIDENT_IE11 = "trident/7.0";
        public const string BROWSER_TRIDENT_IE10 = "trident/6.0";
        public const string BROWSER_TRIDENT_IE9 = "trident/5.0";
        public const string BROWSER_TRIDENT_IE8 = "trident/4.0";
        public const string BROWSER_CHROME = "chrome";
        public const string BROWSER_CHROME_IOS = "crios";
        public const string BROWSER_SAFARI = "safari";
        public const string BROWSER_ANDROID = "android";
        public const string BROWSER_FIREFOX = "firefox";
        public const string BROWSER_OPERA_MINI = "opera mini";
        public const string BROWSER_OPERA = "opera";

        public const string DEVICE_IPHONE = "iphone";
        public const string DEVICE_IPAD = "ipad";
        public const string DEVICE_IPOD = "ipod";
        public const string DEVICE_MAC = "macintosh";

        public HttpBrowserCapabilitiesBase Browser;

        protected string browserLower;

        public string BrowserBase; // e.g. for 'Mozilla/5.0 (iPhone; CPU iPhone OS 10_3_3 like Mac OS X) AppleWebKit/603.3.8 (KHTML, like Gecko) Version/10.0 Mobile/14G60 Safari/602.1' would return 'iphone'

        public bool SupportsSandbox;

        public bool CompatibilityMode;

        private string _agent;

        /// <summary>
        /// Each is null until its property is first read; later reads return the cached answer
        /// without rerunning the test or its side effects.
        /// </summary>
        private bool? _isAndroid;

        private bool? _isChrome;

        private bool? _isFirefox;

        private bool? _isIE;

        private bool? _isMac;

        private bool? _isOpera;

        private bool? _isSafari;

        private bool? _isIOSMobile;

        /// <summary>
        /// Built from a bare agent string, the browser is the lower-case token that gave the
        /// version.
        /// </summary>
        public string GetBrowserString()
        {
            // Example from the agent constructor: "MSIE 7.0" with "trident/6.0" gives "msie 7"
            // followed by the localized compatible text; CompatibilityMode is set true only inside
            // IsIE.
            if (this.CompatibilityMode)
                return this.Browser.Browser + " " + this.Browser.MajorVersion + " " + Localization.LocalizationManager.GetLocalizedString("Dialogs.Preview.Compatible");
            else
                return this.Browser.Browser + " " + this.Browser.MajorVersion;
        }

        private bool SetBrowserBase(string browserBase)
        {
            if (this.browserLower.IndexOf(browserBase) >= 0)
            {
                this.BrowserBase = browserBase;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A plain substring test on the lower-cased agent; on success it records the token in
        /// BrowserBase, and on failure it leaves BrowserBase as it was.
        /// </summary>
        private bool SetBrowserBaseFromAgent(string browserBase)
        {
            if (this.Agent.IndexOf(browserBase) >= 0)
            {
                this.BrowserBase = browserBase;
                return true;
            }
            return false;
        }

        private bool SetCompatibleBrowser(string browserBase)
        {
            if (this.Agent.IndexOf(browserBase) >= 0)
            {
                this.BrowserBase = browserBase;
                return true;
            }
            return false;
        }

        private BrowserCapabilities()
        {
        }

        /// <summary>
        /// Order decides the result, because the first true property wins and the rest are not read
        /// here. Android comes before Chrome and Safari, Chrome before Safari, and Mac before
        /// Safari, so an agent containing both "macintosh" and "safari" stops at IsMac with
        /// BrowserBase "macintosh". If nothing matches, SupportsSandbox ends false.
        /// </summary>
        private void assessBrowser()
        {
            if (this.IsAndroid)
                return;
            if (this.IsChrome)
                return;
            if (this.IsFirefox)
                return;
            if (this.IsIE)
                return;
            if (this.IsMac)
                return;
            if (this.IsOpera)
                return;
            if (this.IsSafari)
                return;
            if (this.IsIOSMobile)
                return;
        }
    }
}
