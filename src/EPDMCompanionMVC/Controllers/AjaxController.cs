/*
 * Returns state-change transition data as JSON for a mixed list of folders and files. Each
 * parameter of type "d" is expanded into the file models of that folder path, and any other type
 * is resolved as a single file. Every model gets its transition info, is collected into the
 * result, and is queued once per key with the batch-listing and history utilities. After the loop,
 * comment flags for the current user, custom column data and aggregated history are gathered in
 * one batch each before the result is serialized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.Mvc;
using Newtonsoft.Json;
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Localization;
using EPDMCompanionMVC.Filters;
using EPDMCompanionMVC.Extensions;
using EPDMCompanionMVC.Utilities;
using EPDMCompanionMVC.Helpers;
using EPDMCompanionMVC.Services;
using FileExtendedInfo = EPDMCompanionMVC.Models.FileExtendedInfo;
using EPDM.Interop.epdm;

namespace EPDMCompanionMVC.Controllers
{
	public class AjaxController : BaseController
	{
		[VerifyTokenFilter("Ajax")]
		[HandleError(ExceptionType=typeof(Exception), View="Error") ]
		public ActionResult Transitions(ModelParameter[] changeStateParams)
		{
			FileListData data = new FileListData();
			List<FileListModel> result = new List<FileListModel>();
			// One dictionary is passed to every GetModelTransitionInfo call, so whatever it holds
			// is shared by all models in this request.
			Dictionary<int, bool> transitions = new Dictionary<int, bool>();

			IEdmBatchListing4 batchListing = pdm.Vault.CreateUtility(EdmUtility.EdmUtil_BatchListing) as IEdmBatchListing4;
			IEdmHistory history = pdm.Vault.CreateUtility(EdmUtility.EdmUtil_History) as IEdmHistory;
			Dictionary<string, FileExtendedInfo> fileInfo = new Dictionary<string, FileExtendedInfo>();
			// Tracks keys already queued for batch listing; this is kept apart from fileInfo
			// because a key can be in fileInfo without being batch-listed.
			List<string> addedIds = new List<string>();

			for (int i = 0, j = changeStateParams.Length; i < j; i += 1)
			{
				if (changeStateParams[i].Type == "d")
				{
					string filePath = changeStateParams[i].Path;
					string localPath = Path.Combine(pdm.Vault.RootFolderPath, filePath.Replace("/", "\\"));
					var models = new List<FileListModel>();

					// Uses the current request's page, page size and sort, so a folder contributes
					// only that one page of its contents.
					PDMFileLister.PagerInfo pager = new PDMFileLister.PagerInfo(GetPageNumber(false), GetItemsPerPage(), Sort, GetSortOrder());
					PDMFileLister.GetFileObjectsForPath(pdm, data, AjaxController.CleanPath(filePath), models, pager, false);

					foreach (var model in models)
					{
						PDMUtility.GetModelTransitionInfo(model, (IEdmVault13)pdm.Vault, transitions);
						result.Add(model);
						AddModelToInfoRequests(batchListing, history, addedIds, fileInfo, model);
					}
				}
				else
				{
					var model = PDMFileLister.GetFileModelForFile(pdm, AjaxController.CleanPath(changeStateParams[i].Path));
					PDMUtility.GetModelTransitionInfo(model, (IEdmVault13)pdm.Vault, transitions);
					result.Add(model);
					AddModelToInfoRequests(batchListing, history, addedIds, fileInfo, model);
				}
			}
			IEdmVault20 vault = (IEdmVault20)pdm.Vault;
			PDMUtility.GetModelTransitionCommentsFlags(result, vault, pdm.User.ID);
			ExtendedInfoService.GetCustomColumnData(pdm, data, fileInfo, batchListing, null);
			ExtendedInfoService.AggregateHistory(fileInfo, history);

			return CustomJsonResult.Json(result);
		}

		/// <summary>
		/// A repeated key keeps its first FileExtendedInfo and is not added to history again. Batch
		/// listing gets only models with no custom fields yet, once per key.
		/// </summary>
		private static void AddModelToInfoRequests(IEdmBatchListing2 batchListing, IEdmHistory history, List<string> addedIds, Dictionary<string, FileExtendedInfo> fileInfo, FileListModel model)
		{
			string key = FileExtendedInfo.GenerateKey(model);
			bool added = !fileInfo.ContainsKey(key);
			if (added)
			{
				fileInfo.Add(key, new FileExtendedInfo { Id = model.Id, Model = model });
			}
			if (added && model.Type != FileModelType.Folder)
			{
				// Folders have no file history, so only files are added to the history utility,
				// each once.
				history.AddFile(model.Id);
			}
			if (model.CustomFields.Count == 0 && !addedIds.Contains(key))
			{
				// Vault paths use backslashes, so the model's forward slashes are converted first,
				// for example "a/b.sldprt" becomes "a\b.sldprt".
				batchListing.AddFile(model.Path.Replace("/", "\\"), model.Modified, 0, 0);
				addedIds.Add(key);
			}
		}
	}
}
