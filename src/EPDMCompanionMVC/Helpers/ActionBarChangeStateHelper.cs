/*
 * Builds the change-state menu markup for the action bar, plus a script line that loads the
 * selection into Xpdm.state.resultItems. The returned list holds two entries in a fixed order: the
 * menu HTML first, then the script. The script is an empty string when nothing is selected. One
 * item yields one li per available transition, or a single disabled notice when it has none.
 * Several items yield one generic change-state entry, and none yields a disabled notice. The
 * disabled argument is spliced into class names and, when non-empty, keeps the per-transition
 * entries from getting click handlers.
 */
using System.Collections.Generic;
using System.Web.Mvc;
using EPDM.Interop.epdm;
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Localization;
using System.Web;
using System.Linq;
using System;

namespace EPDMCompanionMVC.Helpers
{
    public class ActionBarChangeStateHelper
    {
        /// <summary>
        /// Branches on itemCount rather than models.Count, so the count must match the list; the
        /// one-item branch reads models[0]. Menu entries are joined by string concatenation so
        /// several li tags can travel as one MvcHtmlString.
        /// </summary>
        public static List<MvcHtmlString> GenerateChangeStateActions(
            List<FileListModel> models,
            string disabled,
            int itemCount,
            UrlHelper url,
            VaultPrincipal user)
        {
            List<MvcHtmlString> htmlStrings = new List<MvcHtmlString>();
            // Both outputs start empty so the no-selection branch can return an empty script and
            // the loop can append to the menu.
            MvcHtmlString stateJS = new MvcHtmlString("");
            MvcHtmlString menuElement = new MvcHtmlString("");
            var menuActionSub = new TagBuilder("li");
            var menuActionSubIcon = new TagBuilder("img");
            var menuActionSubButton = new TagBuilder("span");

            if (itemCount == 1)
            {
                var item = models[0];
                // The whole models list is serialized, not only item, using the same array form
                // that GenerateJS produces for any selection.
                stateJS = MvcHtmlString.Create(string.Format("Xpdm.state.resultItems = {0}",
                    FileListModelHelper.GenerateJS(models, user)));

                if (item.AvailableTransitions.Count() > 0)
                {
                    foreach (FileTransition transition in item.AvailableTransitions)
                    {
                        menuActionSub = new TagBuilder("li");
                        menuActionSub.Attributes.Add("id", "0");

                        // A non-empty disabled value leaves the entry without an onclick, so it
                        // still renders but cannot open the dialog for that transition ID.
                        if (string.IsNullOrEmpty(disabled))
                        {
                            menuActionSub.Attributes.Add("onclick", string.Format(
                                    "Xpdm.controllers.changeState.showDialog('{0}')",
                                    transition.ID.ToString()));
                        }

                        // With the value " disabled", as the no-transition branch sets it, this
                        // gives the class string "changestate_subaction disabled", which is two
                        // classes.
                        menuActionSub.AddCssClass(string.Format("changestate_subaction{0}", disabled));

                        menuActionSubIcon = new TagBuilder("img");
                        // url.Content resolves the app-relative path, so an Icon of "approve"
                        // points at Images/WfIcons/approve.png under the application root.
                        menuActionSubIcon.Attributes.Add("src", url.Content(
                          string.Format("~/Images/WfIcons/{0}.png",
                            transition.Icon)));
                        menuActionSubIcon.Attributes.Add("alt", transition.Icon);
                        menuActionSubIcon.Attributes.Add("style",
                          "float: left; padding-left: 10px; padding-right: 5px; height: 16px;");

                        menuActionSubButton = new TagBuilder("span");
                        menuActionSubButton.AddCssClass("changestate_subactionbutton");
                        menuActionSubButton.SetInnerText(transition.ViewName);

                        menuActionSub.InnerHtml += menuActionSubIcon.ToString();
                        menuActionSub.InnerHtml += menuActionSubButton.ToString();

                        // Each entry is appended after a newline, so two transitions give
                        // "\n<li>…</li>\n<li>…</li>". The text starts with a newline because
                        // menuElement begins empty.
                        menuElement = MvcHtmlString.Create(string.Format("{0}\n{1}",
                              menuElement.ToHtmlString(),
                              menuActionSub.ToString()));
                    }
                }
                else 
                {
                	// With no transitions the entry is forced disabled whatever the argument says,
                	// and it carries only the localized notice, with no icon or click handler.
                	disabled = " disabled";
					menuActionSub = new TagBuilder("li");
                    menuActionSub.Attributes.Add("id", "0");
					menuActionSub.AddCssClass(string.Format("changestate_subaction{0}", disabled));
					menuActionSubButton = new TagBuilder("span");
					menuActionSubButton.AddCssClass(string.Format("changestate_subactionbutton{0}", disabled));
					menuActionSubButton.SetInnerText(LocalizationManager.GetLocalizedString(
					      "Dialogs.ChangeState.NoTransitions"));
					menuActionSub.InnerHtml += menuActionSubButton.ToString();
					menuElement = MvcHtmlString.Create(string.Format("{0}\n{1}",
						  menuElement.ToHtmlString(),
						  menuActionSub.ToString()));
                }
            }
            else if (itemCount > 1)
            {
                stateJS = MvcHtmlString.Create(string.Format("Xpdm.state.resultItems = {0}",
                    FileListModelHelper.GenerateJS(models, user)));
                menuActionSub = new TagBuilder("li");
                menuActionSub.Attributes.Add("id", "actionbar_changestate");
                // Here disabled is added as a class on its own, not appended to a prefix as in the
                // one-item branch.
                menuActionSub.AddCssClass(disabled);

                menuActionSubIcon = new TagBuilder("span");
                menuActionSubIcon.AddCssClass("subactionbutton");
                menuActionSubIcon.SetInnerText(LocalizationManager.GetLocalizedString("Dialogs.ChangeState.Action"));

                // Concatenating a TagBuilder calls its ToString, which renders the span with its
                // start and end tags.
                menuActionSub.InnerHtml += menuActionSubIcon;

                menuElement = MvcHtmlString.Create(menuActionSub.ToString());
            }
            else
            {
                // With no selection the menu holds only this disabled entry.
                menuActionSub = new TagBuilder("li");
                menuActionSub.AddCssClass("disabled");

                menuActionSubButton = new TagBuilder("span");
                menuActionSubButton.AddCssClass("disabled");
                menuActionSubButton.SetInnerText(LocalizationManager.GetLocalizedString("Dialogs.ChangeState.NoSelectionMade"));

                menuActionSub.InnerHtml += menuActionSubButton;
                menuElement = MvcHtmlString.Create(menuActionSub.ToString());
            }


            // The order is fixed: menu markup at index 0, script at index 1.
            htmlStrings.Add(menuElement);
            htmlStrings.Add(stateJS);

            return htmlStrings;
        }
    }
}
