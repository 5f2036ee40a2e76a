/*
 * Renders file details as list views marked with data-role="listview" attributes. GetTable builds
 * a dictionary that maps localized labels to values: location, workflow, state, days in state,
 * version, checked-out details, then the custom property columns. It then writes each pair as an
 * li with a key div and a value div, and the State row is wrapped in a link to Mobile/ChangeState.
 * GetChangeStateTable renders only the file name and current state in the same markup. Keys must
 * be unique, because both initializers and the Add calls throw on a duplicate label.
 */
using System;
using System.Linq;
using static EPDMCompanionMVC.Utilities.Settings ;
using System.Web;
using System.Web.Mvc;
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Localization;
using System.Collections.Generic;
using EPDMCompanionMVC.Extensions ;
using System.IO;

namespace EPDMCompanionMVC.Helpers
{
    public static class PreviewHelper
    {
        public static MvcHtmlString GetTable(this UrlHelper url, FileListData modelData, VaultPrincipal user, bool fileAsParameter = false)
        {
            // The location is the model path with backslashes, a leading backslash and the file
            // name removed. For example, "Folder/Sub/file.txt" becomes "\Folder\Sub\file.txt" and
            // then "\Folder\Sub\". A path without a slash, such as "file.txt", leaves just "\".
            string relativePath = "\\";
            FileListModel model = modelData.Model;

            relativePath += model.Path.Replace('/', '\\');
            relativePath = relativePath.Remove(relativePath.LastIndexOf('\\') + 1);

            // The state label is kept so the loop can find the row that becomes a link.
            string labelState = LocalizationManager.GetLocalizedString("Columns.State");

            var elements = new Dictionary<string, string>
            {
                {LocalizationManager.GetLocalizedString("Columns.Location"), relativePath},
                {LocalizationManager.GetLocalizedString("Columns.Workflow"), model.Workflow},
                {labelState, model.State.Name},
                {LocalizationManager.GetLocalizedString("Columns.DaysInState"), model.DaysInState.ToString()},
                {LocalizationManager.GetLocalizedString("Columns.Version"), model.Version.ToString()}
            };
            // A checked-out file gets both a Yes row and a CheckedOutBy row; otherwise only a No
            // row is added.
            if (model.Locked)
            {
                elements.Add(LocalizationManager.GetLocalizedString("Columns.CheckedOut"),
                    LocalizationManager.GetLocalizedString("Values.Yes"));
                elements.Add(LocalizationManager.GetLocalizedString("Columns.CheckedOutBy"), model.CheckedOutBy);
            }
            else
            {
                elements.Add(LocalizationManager.GetLocalizedString("Columns.CheckedOut"),
                    LocalizationManager.GetLocalizedString("Values.No"));
            }
            if (modelData.Columns.Count() > 0)
            {
                var columns = modelData.Columns;
                for (int i = 0; i < columns.Count(); i++)
                {
                    // Columns and model.CustomFields are read by the same index, so the two must
                    // be in the same order and CustomFields must have at least as many entries.
                    string columnName = columns[i].mbsCaption;
                    string alias = PropertySettings.GetAliasOrDefault(columnName);

                    // A non-empty alias from PropertySettings replaces the vault column caption as
                    // the label.
                    if (alias.Length > 0)
                    {
                        columnName = alias;
                    }

                    // A custom column whose label matches one already present is skipped, so the
                    // fixed rows win and Add never throws on that duplicate.
                    if (!elements.ContainsKey(columnName))
                    {
                        elements.Add(columnName, model.CustomFields[i]);
                    }
                }
            }

            var ul = new TagBuilder("ul");
            ul.Attributes.Add("data-role", "listview");
            ul.Attributes.Add("data-inset", "true");
            ul.Attributes.Add("data-theme", "d");

            foreach (var key in elements.Keys)
            {
                var li = new TagBuilder("li");
                var keyDiv = new TagBuilder("div");
                var valueDiv = new TagBuilder("div");
                li.AddCssClass("datalist");
                keyDiv.AddCssClass("datalist-key");
                valueDiv.AddCssClass("datalist-value");
                keyDiv.SetInnerText(key);
                // SetInnerText HTML-encodes both the label and the value.
                valueDiv.SetInnerText(elements[key]);

                //  If it's the "state" column then make the thing a link to change state
                if (String.Compare(key, labelState, true) == 0)
                {
                    // For the state row, the key and value divs go inside an anchor so the whole
                    // row links to the state-change page.
                    var anchor = new TagBuilder("a");
                    FileListModel validModel = modelData.Model;

                    // With fileAsParameter, the route gets the folder part of the model path from
                    // Path.GetDirectoryName and the file name separately; otherwise the full path
                    // is passed as path.
                    if (fileAsParameter)
                    {
                        anchor.Attributes.Add("href", url.GetAction("ChangeState", "Mobile", new { vault = user.Vault, path = Path.GetDirectoryName(validModel.Path), fileName = validModel.Name }));
                    }
                    else
                    {
                        anchor.Attributes.Add("href", url.GetAction("ChangeState", "Mobile", new { vault = user.Vault, path = validModel.Path }));
                    }
                    anchor.InnerHtml += keyDiv.ToString() + valueDiv.ToString();
                    li.InnerHtml += anchor.ToString();
                }
                else
                {
                    li.InnerHtml = keyDiv.ToString() + valueDiv.ToString();
                }

                ul.InnerHtml += li.ToString();
            }

            // Create wraps the markup without encoding it again, because TagBuilder has already
            // encoded the text parts.
            return MvcHtmlString.Create(ul.ToString());
        }

        public static MvcHtmlString GetChangeStateTable(FileListModel model)
        {
            var elements = new Dictionary<string, string>
            {
                {
                    LocalizationManager.GetLocalizedString("Columns.Filename"),
                    model.Name
                },
                {
                    LocalizationManager.GetLocalizedString("Columns.CurrentState"),
                    model.State.Name
                }
            };

            // One li and one pair of divs are reused for every row; this works because each pass
            // overwrites their content and ToString takes a copy before the next row is built.
            var ul = new TagBuilder("ul");
            var li = new TagBuilder("li");
            var keyDiv = new TagBuilder("div");
            var valueDiv = new TagBuilder("div");

            ul.Attributes.Add("data-role", "listview");
            ul.Attributes.Add("data-inset", "true");
            ul.Attributes.Add("data-theme", "d");
            li.AddCssClass("datalist");
            keyDiv.AddCssClass("datalist-key");
            valueDiv.AddCssClass("datalist-value");

            foreach (var key in elements.Keys)
            {
                keyDiv.SetInnerText(key);
                valueDiv.SetInnerText(elements[key]);
                li.InnerHtml = keyDiv.ToString() + valueDiv.ToString();
                ul.InnerHtml += li.ToString();
            }

            return MvcHtmlString.Create(ul.ToString());
        }
    }
}
