/*
 * Returns the localization strings for a requested language as a JSON string, falling back to the
 * current language code when none is given.
 */
using EPDMCompanionMVC.Localization;
using System.Web.Mvc;
using EPDMCompanionMVC.Helpers;

namespace EPDMCompanionMVC.Controllers
{
	public class LocaleController : Controller
	{
		[HttpGet]
		public ActionResult Text(string lang)
		{
			if(string.IsNullOrEmpty(lang)) 
			{
				lang = LocalizationManager.LanguageCode;
			}
			return new JsonStringResult(LocalizationManager.GetLocaleJSON(lang));
		}
		
	}
}
