/*
 * HtmlHelper extensions that render a drop-down bound to an enum-typed model property, with one
 * option per enum member.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Mvc;
using System.Web.Mvc.Html;

namespace EPDMCompanionMVC.Helpers
{
    public static class EnumListHelper
    {
        public static MvcHtmlString EnumDropDownListFor<TModel, TEnum>(
            this HtmlHelper<TModel> htmlHelper, 
            Expression<Func<TModel, 
            TEnum>> expression)
        {
            // The nulls mean no option label and no extra HTML attributes.
            return EnumDropDownListFor(htmlHelper, expression, null, null);
        }

        public static MvcHtmlString EnumDropDownListFor<TModel, TEnum>(
            this HtmlHelper<TModel> htmlHelper, 
            Expression<Func<TModel, TEnum>> expression, 
            string optionLabel,
            object htmlAttributes)
        {
            var metadata = ModelMetadata.FromLambdaExpression
                <TModel, TEnum>(expression, 
                htmlHelper.ViewData);
            // Text and Value are both the member name, so a member Red renders as an option
            // showing and posting "Red".
            System.Collections.Generic.IEnumerable<SelectListItem> items =
                Enum.GetValues(typeof(TEnum)).Cast<TEnum>().Select(
                    val => new SelectListItem
                    {
                        Text = val.ToString(),
                        Value = val.ToString(),
                    });
            return htmlHelper.DropDownListFor(expression, items, optionLabel, htmlAttributes);
        }
    }
}
