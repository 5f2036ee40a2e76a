/*
 * Razor view base classes, untyped and model-typed, that re-expose User as VaultPrincipal; the
 * as-cast yields null for any other principal type.
 */
using EPDMCompanionMVC.Models;
using System.Web.Mvc;

namespace EPDMCompanionMVC.Helpers
{
    public abstract class BaseViewPage : WebViewPage
    {
        public virtual new VaultPrincipal User
        {
            get { return base.User as VaultPrincipal; }
        }

    }

    public abstract class BaseViewPage<TModel> : WebViewPage<TModel>
    {
        public virtual new VaultPrincipal User
        {
            get { return base.User as VaultPrincipal; }
        }
    }
}
