/*
 * Renders pagination HTML for a Pager. Pagination emits a page-size chooser (15, 20 or 30 items)
 * followed by a page bar, while ImagePagination emits only a page bar whose links carry a vault
 * and path. Each page bar shows Prev, the first page, an ellipsis, a window of at most Pager.Size
 * page numbers, an ellipsis, the last page, Next, and then a localized summary. Pages are
 * zero-based in the route values and one-based in the labels. Every link is an anchor built with
 * GetAction; an inactive link keeps its href and only gets the "disabled" class.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Localization;
using System.Text;
using EPDMCompanionMVC.Extensions ;

namespace EPDMCompanionMVC.Helpers
{
    public static class PaginationHelper
    {
        public static MvcHtmlString Pagination(this HtmlHelper htmlHelper, Pager pager)
        {
            // Built from the current request context, so routes are resolved against the current
            // request's route values.
            UrlHelper urlHelper = new UrlHelper(htmlHelper.ViewContext.RequestContext);

            //  Generate page controls
            StringBuilder sb = new StringBuilder();
            sb.Append(GeneratePageSizeControls(htmlHelper, urlHelper, pager));
            sb.Append(GeneratePageControls(htmlHelper, urlHelper, pager));

            return new MvcHtmlString(sb.ToString());
        }

        public static MvcHtmlString ImagePagination(this HtmlHelper htmlHelper, Pager pager, string vault, string path)
        {
            UrlHelper urlHelper = new UrlHelper(htmlHelper.ViewContext.RequestContext);

            //  Generate page controls
            StringBuilder sb = new StringBuilder();
            sb.Append(GenerateImagePageControls(htmlHelper, urlHelper, pager, vault, path));

            return new MvcHtmlString(sb.ToString());
        }

        private static string GeneratePageSizeControls(HtmlHelper htmlHelper, UrlHelper urlHelper, Pager pager)
        {
            //  Generate Pager Size control
            StringBuilder sb = new StringBuilder();
            sb.Append(LocalizationManager.GetLocalizedString("Labels.Show"));
            sb.Append(" ");
            sb.Append(CreatePageSizeButton(urlHelper, pager, 15));
            sb.Append(CreatePageSizeButton(urlHelper, pager, 20));
            sb.Append(CreatePageSizeButton(urlHelper, pager, 30));
            return CreateDiv("pagination-items-per-page", sb.ToString());
        }

        private static string GeneratePageControls(HtmlHelper htmlHelper, UrlHelper urlHelper, Pager pager)
        {
            // Previous
            StringBuilder sb = new StringBuilder();
            // On the first page this URL points to page -1; the button is only marked disabled
            // through HasPrevPage.
            sb.Append(CreateButton(GetPageUrl(urlHelper, pager, pager.Page - 1), pager.HasPrevPage, LocalizationManager.GetLocalizedString("Buttons.Prev")));

            // start and end bound the window as a half-open range [start, end) of zero-based
            // pages.
            int start = GetStartPage(pager);
            int end = GetEndPage(start, pager);
            // Page 0 gets its own button only when the window does not already include it.
            if (start > 0)
            {
                sb.Append(CreatePageButton(urlHelper, pager, 0));
            }
            // When start is 1, page 0 sits directly before the window, so the ellipsis appears
            // only when at least one page is skipped.
            if (start > 1)
            {
                sb.Append("...");
            }

            //  Pages
            for (int i = start; i < end; i++)
            {
                sb.Append(CreatePageButton(urlHelper, pager, i));
            }

            // end is exclusive, so when end equals Pages - 1 only the last page is missing and it
            // follows without an ellipsis.
            if (end < pager.Pages - 1)
            {
                sb.Append("...");
            }
            // The last page (index Pages - 1) is added when the window stops short of it.
            if (end < pager.Pages)
            {
                sb.Append(CreatePageButton(urlHelper, pager, pager.Pages - 1));
            }

            // Next
            sb.Append(CreateButton(GetPageUrl(urlHelper, pager, pager.Page + 1), pager.HasNextPage, LocalizationManager.GetLocalizedString("Buttons.Next")));

            // The localized format gets the first item shown, the last item shown and the total
            // item count as {0}, {1} and {2}.
            sb.AppendFormat(LocalizationManager.GetLocalizedString("Dialogs.Pagination.OneToEndOf"), pager.FirstItem, pager.LastItem, pager.Items);

            return CreateDiv("pagination", sb.ToString());
        }

        private static string GenerateImagePageControls(HtmlHelper htmlHelper, UrlHelper urlHelper, Pager pager, string vault, string path)
        {
            // Previous
            StringBuilder sb = new StringBuilder();
            sb.Append(CreateButton(GetImagePageUrl(urlHelper, pager, vault, path, pager.Page - 1), pager.HasPrevPage, LocalizationManager.GetLocalizedString("Buttons.Prev")));

            int start = GetStartPage(pager);
            int end = GetEndPage(start, pager);
            if (start > 0)
            {
                sb.Append(CreateImagePageButton(urlHelper, pager, vault, path, 0));
            }
            if (start > 1)
            {
                sb.Append("...");
            }

            //  Pages
            for (int i = start; i < end; i++)
            {
                sb.Append(CreateImagePageButton(urlHelper, pager, vault, path, i));
            }

            if (end < pager.Pages - 1)
            {
                sb.Append("...");
            }
            if (end < pager.Pages)
            {
                sb.Append(CreateImagePageButton(urlHelper, pager, vault, path, (pager.Pages - 1)));
            }

            // Next
            sb.Append(CreateButton(GetImagePageUrl(urlHelper, pager, vault, path, (pager.Page + 1)), pager.HasNextPage, LocalizationManager.GetLocalizedString("Buttons.Next")));


            // This summary gets the one-based current page and pager.Items instead of an item
            // range.
            sb.AppendFormat(LocalizationManager.GetLocalizedString("Dialogs.Pagination.OneOf"), (pager.Page + 1), pager.Items);

            return CreateDiv("pagination", sb.ToString());
        }

        private static Int32 GetStartPage(Pager pager)
        {
            // The window is centred on the current page and shifted so it neither starts below 0
            // nor runs past the end. If Pager.Size were 5 with 20 pages: page 7 gives min(5, 15) =
            // 5, so pages 5–9; page 19 gives min(17, 15) = 15; page 1 gives -1, which is clamped
            // to 0. With fewer pages than Size, the second term is negative and start is 0.
            return Math.Max(0, Math.Min(pager.Page - ((Pager.Size - 1) / 2), pager.Pages - Pager.Size));
        }

        private static Int32 GetEndPage(int start, Pager pager)
        {
            // Exclusive end, capped at the page count so the window never points past the last
            // page.
            return Math.Min(start + Pager.Size, pager.Pages);
        }

        private static String CreateDiv(string className, string html)
        {
            var div = new TagBuilder("div");
            div.AddCssClass(className);
            div.InnerHtml = html;
            return div.ToString();
        }

        private static String CreatePageSizeButton(UrlHelper urlHelper, Pager pager, Int32 pageSize)
        {
            // Changing the page size always goes back to page 0; the button for the size already
            // in use is marked disabled.
            return CreateButton(GetPageUrl(urlHelper, pager, 0, pageSize), (pageSize != pager.ItemsPerPage), pageSize.ToString());
        }

        private static String CreatePageButton(UrlHelper urlHelper, Pager pager, Int32 page)
        {
            // Labels are one-based, so page 0 shows "1"; the current page's button is marked
            // disabled.
            return CreateButton(GetPageUrl(urlHelper, pager, page), (page != pager.Page), (page + 1).ToString());
        }

        private static String CreateImagePageButton(UrlHelper urlHelper, Pager pager, String vault, String path, Int32 page)
        {
            return CreateButton(GetImagePageUrl(urlHelper, pager, vault, path, page), (page != pager.Page), (page + 1).ToString());
        }

        private static String CreateButton(string url, bool active, string title)
        {
            var a = new TagBuilder("a");
            a.Attributes.Add("href", url);
            a.AddCssClass("actionbutton");

            // An inactive button still has its href; only the CSS class shows that it is disabled.
            if (!active)
            {
                a.AddCssClass("disabled");
            }

            // SetInnerText HTML-encodes the title, so localized labels are shown as text.
            a.SetInnerText(title);

            return a.ToString();
        }

        private static String GetPageUrl(UrlHelper urlHelper, Models.Pager pager, int page, int? results = null)
        {
            // results is set only by the page-size buttons; page buttons pass null for it.
            return urlHelper.GetAction(pager.Action, pager.Controller, pager.GetRouteValues(null, page, results));
        }

        private static String GetImagePageUrl(UrlHelper urlHelper, Models.Pager pager, String vault, String path, int page)
        {
            // Unlike GetPageUrl, there is no page-size argument; the vault and path are passed on
            // so the image view keeps its location.
            return urlHelper.GetAction(pager.Action, pager.Controller, pager.GetImageRouteValues(vault, path, page));
        }
    }
}
