/*
 * Declares three converter calls, each from a cached file and the cache path to a cached entry;
 * FileService keys running conversions by BuildConvertedCachedFile's CachedName.
 */
using EPDMCompanionMVC.Models;
using SolidWorks.Interop.swdocumentmgr;

using System;
using System.Web;
using System.IO;
using EPDMCompanionMVC.Utilities;
using Newtonsoft.Json;

namespace EPDMCompanionMVC.Services
{
	namespace File.Converters{
		public interface IFormatConverter
		{
			FileCache.CachedFile Convert(FileCache.CachedFile target, string path);

			FileCache.CachedFile ConvertAsync(FileCache.CachedFile target, string path);

			FileCache.CachedFile BuildConvertedCachedFile(FileCache.CachedFile file, string path);
		}
	}
}
