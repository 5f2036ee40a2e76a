/*
 * Serves the folder listing as JSON. Before each action it checks that the request user is a
 * VaultPrincipal and passes any other request to BaseController.UnauthenticatedRequest. List
 * delegates to FileListService and turns a null response, a timeout status or an exception into an
 * error object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Utilities;
using EPDMCompanionMVC.Filters;
using EPDMCompanionMVC.Extensions;
using EPDMCompanionMVC.Localization;
using EPDMCompanionMVC.Helpers;
using EPDMCompanionMVC.Services;
using FileListFilter = EPDMCompanionMVC.Models.FileListFilter;
using FileListResponse = EPDMCompanionMVC.Models.FileListResponse;

namespace EPDMCompanionMVC.Controllers
{
	public class ListController : Controller
	{
		/// <summary>
		/// Hides Controller.User with the vault principal. It is null when the request user is of
		/// another type.
		/// </summary>
		protected virtual VaultPrincipal User => HttpContext.User as VaultPrincipal;

		protected override void OnActionExecuting(ActionExecutingContext filterContext)
		{
			if(!(filterContext.HttpContext.User is VaultPrincipal))
			{
				BaseController.UnauthenticatedRequest(filterContext);
			}
		}

		[HttpPost]
		public ActionResult List(FileListFilter filter)
		{
			try
			{
				FileListResponse result = FileListService.GetList(User, filter);
				if(result == null)
				{
					return CustomJsonResult.Json(new {error=LocalizationManager.GetLocalizedString("Errors.Unknown"), debug=new {exception="No response from server"}});
				}
				// Only Status -1 with a non-empty Error is reported as "timeout". Status -1 with
				// an empty Error falls through and is returned as a normal response.
				if(result.Status == -1 && !string.IsNullOrEmpty(result.Error))
				{
					return CustomJsonResult.Json(new{error=result.Error, debug=new{exception=result.Error}, code="timeout"});
				}
				return CustomJsonResult.Json(result);
			}
			catch(Exception e)
			{
				// A missing folder gets the "folder_not_found" code, and every other exception
				// gets a generic message with no code.
				if(e is System.IO.DirectoryNotFoundException)
				{
					return CustomJsonResult.Json(new{error=LocalizationManager.GetLocalizedString("Errors.VaultFolderNotFound"), debug=new{exception=e.Message}, code="folder_not_found"});
				}
				else
				{
					return CustomJsonResult.Json(new{error=LocalizationManager.GetLocalizedString("Errors.Unknown"), debug=new{exception=e.Message}});
				}
			}
		}

		internal ActionResult GenerateNotLoggedInJSON()
		{
			// The logged_in flag is false so the client can tell a vault-login problem apart from
			// other errors.
			return CustomJsonResult.Json(
				new{
					logged_in=false,
					error=LocalizationManager.GetLocalizedString("Errors.NotLoggedIntoVault")
				}
			);
		}
	}
}
