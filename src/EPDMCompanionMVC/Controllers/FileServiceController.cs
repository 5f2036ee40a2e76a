/*
 * JSON endpoints for a single vault file: its details, cached pages, configuration options and
 * tabs, parent or child references, history, bill of materials and thumbnails. Each action wraps
 * its work in try/catch and turns any exception into a JsonError with a localized message and the
 * exception text under debug. File also maps PDMException inner exceptions to client codes.
 * Thumbnails works out web, physical and local vault paths, then renders each row while static
 * Thumbnail paths are held under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.Mvc;
using EPDM.Interop.epdm;
using Newtonsoft.Json;
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Utilities;
using EPDMCompanionMVC.Filters;
using EPDMCompanionMVC.Localization;
using EPDMCompanionMVC.Extensions;
using EPDMCompanionMVC.Helpers;
using EPDMCompanionMVC.Services;
using EPDMCompanionMVC.Services.BOM;
using FileListFilter = EPDMCompanionMVC.Models.FileListFilter;
using ReferenceType = EPDMCompanionMVC.Utilities.ReferenceType;

namespace EPDMCompanionMVC.Controllers
{
	public class FileServiceController : BaseController
	{
		// GET: /FileService/File
		[VerifyTokenFilter("FileService")]
		[HttpGet]
		public ActionResult File(string path)
		{
			try
			{
				FileListData result = new FileListData();
				// The path arrives encoded and is decoded before the lookup.
				PDMFileLister.GetFileObjectForFile(pdm, result, path.DecodePath(), true, null);
				return CustomJsonResult.Json(result, JsonRequestBehavior.AllowGet);
			}
			catch(PDMException e)
			{
				// The inner exception chooses the client code: FileNotFoundException gives
				// "file_not_found" and UnauthorizedAccessException gives "folder_not_allowed". Any
				// other PDMException is sent without a code, and non-PDM exceptions get a
				// localized not-found message with code "unknown".
				if(e.InnerException is System.IO.FileNotFoundException)
				{
					return JsonError(new{error=e.Message, code="file_not_found", debug=new{exception=e.Message}});
				}
				else if(e.InnerException is UnauthorizedAccessException)
				{
					return JsonError(new{error=e.Message, code="folder_not_allowed", debug=new{exception=e.Message}});
				}
				else
				{
					return JsonError(new{error=e.Message, debug=new{exception=e.Message}});
				}
			}
			catch(Exception e)
			{
				return JsonError(new{error=LocalizationManager.GetLocalizedString("Errors.VaultFileNotFound"), code="unknown", debug=new{exception=e.Message}});
			}
		}

		// POST: /FileService/Pages
		[VerifyTokenFilter("FileService")]
		[HttpPost]
		public ActionResult Pages(string key)
		{
			try
			{
				// A cache miss is not an error: the key comes back with code -1. Only an exception
				// produces an error object.
				var file = ExtendedInfoService.GetCachedPage(key);
				if(file != null)
				{
					return CustomJsonResult.Json(file);
				}
				// using code -1 so the client-side code can get specific. would be nice to have enums available all the time
				return CustomJsonResult.Json(new { page = key, code = -1 });
			}
			catch(Exception e)
			{
				return JsonError(new{error=LocalizationManager.GetLocalizedString("Errors.VaultFileNotFound"), debug=new{exception=e.Message}});
			}
		}

		// GET: /FileService/ContainsOptions
		[VerifyTokenFilter("FileService")]
		[HttpGet]
		public ActionResult ContainsOptions(string path)
		{
			try
			{
				// Both values start empty and are filled through ref, so if GetOptions sets
				// nothing the client gets an empty string and an empty list.
				string config = "";
				List<string> tabs = new List<string>();
				PDMFileLister.GetOptions(pdm.Vault, CleanPath(path), ref config, ref tabs);
				return CustomJsonResult.Json(new {config, tabs}, JsonRequestBehavior.AllowGet);
			}
			catch(Exception e)
			{
				return JsonError(new{error=LocalizationManager.GetLocalizedString("Errors.Unknown"), debug=new{exception=e.Message}});
			}
		}

		// POST: /FileService/Relations
		[VerifyTokenFilter("FileService")]
		[HttpPost]
		public ActionResult Relations(FileListFilter filter)
		{
			try
			{
				string path = filter.Path;
				FileListData result = new FileListData();
				// The comparison ignores case, so "Contains" also selects children. Any other
				// value, null included, selects parents.
				if(string.Compare(filter.Relationship, "contains", true) == 0)
				{
					result = PDMFileLister.GetReferences(pdm, result, CleanPath(path), ReferenceType.Children, filter.Config);
				}
				else
				{
					result = PDMFileLister.GetReferences(pdm, result, CleanPath(path), ReferenceType.Parents, filter.Config);
				}
				return CustomJsonResult.Json(result);
			}
			catch(Exception e)
			{
				return JsonError(new{error=LocalizationManager.GetLocalizedString("Errors.Unknown"), debug=new{exception=e.Message}});
			}
		}

		// POST: /FileService/History
		[VerifyTokenFilter("FileService")]
		[HttpPost]
		public ActionResult History(FileListFilter filter)
		{
			try
			{	
				FileListData data = new FileListData();
				// The file is loaded into data first so the history service can read it from
				// there.
				PDMFileLister.GetFileObjectForFile(pdm, data, filter.Path, false, null);
				return CustomJsonResult.Json(HistoryService.GetHistory(data, pdm.Vault), JsonRequestBehavior.AllowGet);
			}
			catch(Exception e)
			{
				return JsonError(new{error=LocalizationManager.GetLocalizedString("Errors.Unknown"), debug=new{exception=e.Message}});
			}
		}



		// POST: /FileService/Bom
		/// <summary>
		/// Get the Bill of Materials for the filtered file.
		/// </summary>
		/// <returns>A JSON object containing the indented and flat BOM structures.</returns>
		[VerifyTokenFilter("FileService")]
		[HttpPost]
		public ActionResult Bom(BomFilter filter)
		{
			try 
			{
				BomListResponse results = BomService.GetBomResults(pdm.Vault, filter);

				return CustomJsonResult.Json(results);
			} 
			catch(Exception e) 
			{
				return JsonError(new{error=LocalizationManager.GetLocalizedString("Errors.Unknown"), debug=new{exception=e.Message}});
			}
		}

		// GET: /FileService/BomOptions
		/// <summary>
		/// A service to provide the available BOM configurations and file tabs that can be accessed.
		/// </summary>
		/// <returns>A JSON object containing the available data from the files BOM.</returns>
		[VerifyTokenFilter("FileService")]
		[HttpGet]
		public ActionResult BomOptions(string path)
		{
			try 
			{
				BomOptionsModel options = BomService.GetOptions(pdm.Vault, path);
				
				return CustomJsonResult.Json(options, JsonRequestBehavior.AllowGet);
			} 
			catch(Exception e) 
			{
				return JsonError(new{error=LocalizationManager.GetLocalizedString("Errors.Unknown"), debug=new{exception=e.Message}});
			}
		}

		// POST: /FileService/Thumbnails
		[VerifyTokenFilter("FileService")]
		[HttpPost]
		public ActionResult Thumbnails(List<Thumbnail> rows)
		{
			try
			{
				// relVaultPath is the URL under the application root, and fullVaultPath is the
				// matching physical folder on the server.
				string relativeFolder = GetFileTempPath();
				string serverMapPath = Server.MapPath("~");
				string contentPath = Url.Content("~");
				string relVaultPath = CleanUrl(Path.Combine(contentPath, relativeFolder));
				// The leading '/' is trimmed because Path.Combine returns only the second argument
				// when that argument is rooted, which would drop the server path.
				string fullVaultPath = CleanUrl(Path.Combine(serverMapPath, relativeFolder.TrimStart('/')));

				BomService.Url = Url;
				// Strips the first occurrence of the vault name from the lowercased root path. For
				// example, root "C:\Vaults\Demo" with name "Demo" gives "c:\vaults\". The path is
				// left unchanged when the name is not found.
				string localRootPath = pdm.Vault.RootFolderPath.ToLower();
				string vaultName = pdm.Vault.Name.ToLower();
				int index = localRootPath.IndexOf(vaultName);
				string localVaultPath = index < 0 ? localRootPath : localRootPath.Remove(index, vaultName.Length);
				return CustomJsonResult.Json(CreateThumbnails(rows, relVaultPath, fullVaultPath, localVaultPath));
			}
			catch(Exception e)
			{
				return JsonError(new{error=LocalizationManager.GetLocalizedString("Errors.Unknown"), debug=new{exception=e.Message}});
			}
		}

		/// <summary>
		/// Guards the static Thumbnail paths so that two requests cannot interleave their values
		/// during rendering.
		/// </summary>
		private static readonly object thumbnailPathsLock = new object();

		/// <summary>
		/// Sets static paths on Thumbnail that the per-row helpers read, so they must be assigned
		/// before the loop. They are shared by all requests, so they are held under a lock until
		/// the loop ends.
		/// </summary>
		private static List<Thumbnail> CreateThumbnails(List<Thumbnail> paths, string webPath, string contentPath, string localVaultPath)
		{
			var result = new List<Thumbnail>();
			lock(thumbnailPathsLock)
			{
				Thumbnail.WebPath = webPath;
				Thumbnail.ContentPath = contentPath;
				Thumbnail.LocalVaultPath = localVaultPath;
				foreach(Thumbnail row in paths)
				{
					string path = CreateThumbnail(row.Path);
					// Rows whose render fails are dropped, so the result can be shorter than the
					// input. The client matches rows by Id, not by position.
					if(path != null)
					{
						result.Add(new Thumbnail { Id = row.Id, Path = path });
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Reads the static Thumbnail paths, so it must run inside the lock after they are set. It
		/// returns the web path of the rendered image, or null when the renderer returns null.
		/// </summary>
		private static string CreateThumbnail(string path)
		{
			string source = Thumbnail.GetThumbnailLocalPath(path);
			var thumb = SolidWorksRenderer.RenderThumbnail(path, source);
			if(thumb == null)
			{
				return null;
			}
			return Thumbnail.GetThumbnailWebPath(path);
		}
	}
}
