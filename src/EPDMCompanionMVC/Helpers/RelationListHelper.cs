/*
 * Renders a file's reference tree as flat table rows for a tree-table view. Each reference becomes
 * a tr whose data-tt-id and data-tt-parent-id attributes link it to its parent row. The row holds
 * fixed cells and, optionally, one cell per custom property. The method then calls itself for that
 * reference's own references, passing the new row id as the parent, so rows come out parent first
 * and then descendants. counter and outputJavascript are shared by ref across the whole recursion:
 * counter gives each checkbox image a unique id, and outputJavascript collects the script
 * generated for each reference.
 */
using System;
using System.Linq;
using static EPDMCompanionMVC.Utilities.Settings ;
using System.Web;
using System.Web.Mvc;
using EPDMCompanionMVC.Models;
using System.Text;
using EPDMCompanionMVC.Localization;
using System.Collections.Generic;
using EPDMCompanionMVC.Extensions ;
using System.Web.Routing;
using System.IO;

namespace EPDMCompanionMVC.Helpers
{
    public class RelationListHelper
    {
        public static string GetRelationList(UrlHelper url, FileListModel model, VaultPrincipal user, string parentId, string vault, ref int counter, ref MvcHtmlString outputJavascript, string[] columns = null, bool fileAsParameter = false)
        {
            var sb = new StringBuilder();

            foreach (var reference in model.References)
            {
                //URl encoded!
                string path = EncodingExtensions.DecodeValue(url, reference.Path);
                string fileName = null;

                // With fileAsParameter, files are split into a folder path and a file name, while
                // folders keep the undecoded reference.Path.
                if (fileAsParameter)
                {
                    if (reference.Type == FileType.File)
                    {
                        // For example, "A\B\c.txt" gives path "A/B" and fileName "c.txt".
                        path = Path.GetDirectoryName(reference.Path).Replace('\\', '/');
                        fileName = reference.Name;
                    }
                    else
                    {
                        path = reference.Path;
                    }
                }
                // The anonymous object's property names become the vault, path and fileName route
                // values for the View link.
                var urlParameters = new
                {
                    vault,
                    path,
                    fileName,
                };

                var trReferences = new TagBuilder("tr");
                var referenceIconDiv = new TagBuilder("div");
                var referenceAnchor = new TagBuilder("a");
                var referenceImage = new TagBuilder("img");
                // The image id is the current counter, the same number passed to GenerateJS below,
                // which ties the checkbox to its script.
                referenceImage.Attributes.Add("id", counter.ToString());
                referenceImage.Attributes.Add("src", url.Content("~/Images/sprite-spacer.gif"));
                referenceImage.Attributes.Add("alt", "");
                referenceImage.AddCssClass("sprite s-unchecked fileslisting-row-checkbox");
                // outputJavascript.ToString() is called on whatever the caller passed in, so that
                // value must not be null. Each reference appends a newline and its script.
                outputJavascript = MvcHtmlString.Create(
                    string.Format(
                        "{0}\n{1}",
                        outputJavascript.ToString(),
                        FileListModelHelper.GenerateJS(reference, counter, user)));

                // The counter is incremented only after both uses, so the next reference,
                // including this one's descendants, gets the next number.
                counter++;
                trReferences.AddCssClass("webitem");
                // The row id joins the parent model id and the reference id, for example "12|34",
                // so the same file under two different parents gets two distinct tree nodes.
                string tID = model.Id.ToString() + "|" + reference.Id.ToString();
                trReferences.Attributes.Add("data-tt-id", (tID));
                trReferences.Attributes.Add("data-tt-parent-id", parentId);
                referenceIconDiv.AddCssClass("file-icon " + reference.IconCssClass);
                // The link is given an href and text only for files the user may open: either not
                // in a private state, or private-state files where the user has the right and may
                // see the content.
                if (!reference.PrivateStateFile || (reference.PrivateStateFile && reference.PrivateStateRight && reference.SeePrivateStateFileContent))
                {
                    if (reference.Type == FileType.File)
                    {
                        //  Make the filename an anchor
                        referenceAnchor.Attributes.Add("href", url.GetAction("View", "File", urlParameters));
                        referenceAnchor.SetInnerText(reference.Name);
                    }
                }

                // Keys become td CSS classes and values are inserted as raw HTML, so each text
                // value is HTML-encoded here. The selection checkbox also requires CanSeeThisFile;
                // when the checkbox or the file link is not allowed, a space or the encoded name
                // is used instead.
                var columnsDictionary = new Dictionary<string, string>
                {
                    {
                        "selection",
                        reference.Type == FileType.File && ( reference.CanSeeThisFile && ( !(reference.PrivateStateFile) || ( reference.PrivateStateFile && reference.PrivateStateRight && (  reference.SeePrivateStateFileContent )))) ? referenceImage.ToString() : " "
                    },
                    {
                        "relfilename",
                        referenceIconDiv.ToString()
                        + " "
                        + (
                            ( !(reference.PrivateStateFile) || ( reference.PrivateStateFile && reference.PrivateStateRight && (  reference.SeePrivateStateFileContent ))) && reference.Type == FileType.File? referenceAnchor.ToString() : HttpUtility.HtmlEncode(reference.Name)
                            )
                    },
                    {
                        "checkedoutby",
                        HttpUtility.HtmlEncode(reference.CheckedOutBy)
                    },
                    {
                        "size",
                        reference.NiceFileSize("auto")
                    },
                    {
                        "state",
                        HttpUtility.HtmlEncode(reference.State.Name)
                    },
                    {
                        "daysinstate",
                        reference.DaysInState.ToString()
                    },
                    {
                        "modified",
                        reference.Modified.ToShortDateString() + " " + reference.Modified.ToShortTimeString()
                    },
                    {
                        "version",
                        reference.Version.ToString() + "/" + reference.LatestVersion.ToString()
                    }
                };
                // Cells are written in the dictionary's enumeration order.
                foreach (string key in columnsDictionary.Keys)
                {
                    var td = new TagBuilder("td");
                    td.AddCssClass(key);
                    td.InnerHtml = columnsDictionary[key];
                    trReferences.InnerHtml += td.ToString();
                }
                // columns[i] supplies the property name used to transform CustomFields[i], so
                // columns must have at least as many entries as CustomFields.
                if (columns != null)
                {
                    for (int i = 0; i < reference.CustomFields.Count; i++)
                    {
                        var td = new TagBuilder("td");
                        string labelColumn = columns[i];
                        string dataColumn = reference.CustomFields[i];

                        // Unlike the fixed cells, this text goes through SetInnerText and is
                        // HTML-encoded there.
                        td.SetInnerText(PropertySettings.TransformPropertyValueOrDefault(labelColumn, dataColumn));
                        trReferences.InnerHtml += td.ToString();
                    }
                }

                sb.Append(trReferences.ToString());
                // The recursion stops at references whose References list is empty; descendant
                // rows are appended straight after their parent row.
                sb.Append(
                    GetRelationList(url, reference, user, tID, vault, ref counter, ref outputJavascript, columns, fileAsParameter)
                    );
            }

            return sb.ToString();
        }
    }
}
