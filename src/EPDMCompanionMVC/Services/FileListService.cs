/*
 * Produces the paged, sorted and optionally grouped vault listing behind a folder view or a
 * search, using the web service when it is enabled and the vault client API otherwise. GetList
 * tries the web path first. A null result or a non-timeout exception sends it on to
 * GetComResponse, while a timeout ends the request with an error. The client path runs
 * BuildResponseTask on a worker thread that logs in, builds pages and fills them, while the
 * calling thread polls the shared response until its Status leaves 0. Both paths cut results into
 * a small first page and larger later pages, and with a group-by key they keep whole groups on one
 * page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Hosting;
using EPDM.Interop.epdm;
using EPDMCompanionMVC.Enums;
using EPDMCompanionMVC.Extensions;
using EPDMCompanionMVC.Helpers;
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Models.WebApi;
using EPDMCompanionMVC.Services.WebApi;
using EPDMCompanionMVC.Utilities;
using EPDMCompanionMVC.Localization;
using System.Net.Http;
using Newtonsoft.Json;
using System.IO;
using EPDM.Interop.EdmInternal;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;

namespace EPDMCompanionMVC.Services
{
    /// <summary>
    /// Holds only static members. The one object shared across threads is the FileListResponse that
    /// the client path's worker fills while GetComResponse waits on it.
    /// </summary>
    public class FileListService
    {
        /// <summary>
        /// A positive override from settings replaces every batch and page size below with that
        /// same value. Zero or less keeps the defaults, such as 60 for the first page and 240 for
        /// later pages.
        /// </summary>
        private static readonly int PaginationSizeOverride = Settings.PaginationSizeOverride;
        /// <summary>
        /// Batch size handed to ExtendedInfoService when each page's details are filled.
        /// </summary>
        private static readonly int COLUMN_BATCH_SIZE = PaginationSizeOverride > 0 ? PaginationSizeOverride : 20;
        /// <summary>
        /// Batch size for ExtendedInfoRequest, which loads extended info for every result before a
        /// days-in-state or custom-column sort can run.
        /// </summary>
        private static readonly int CUSTOM_COLUMN_SORT_BATCH_SIZE = PaginationSizeOverride > 0 ? PaginationSizeOverride : 240;
        private static readonly int PAGE_SIZE = PaginationSizeOverride > 0 ? PaginationSizeOverride : 240;
        /// <summary>
        /// The first page is smaller than the rest. For example, 300 ungrouped results give one
        /// page of 60 and one of 240.
        /// </summary>
        private static readonly int PAGE_SIZE_FIRST = PaginationSizeOverride > 0 ? PaginationSizeOverride : 60;
        /// <summary>
        /// Milliseconds that GetComResponse sleeps between checks of the response status.
        /// </summary>
        private const int RESPONSE_SLEEP_INTERVAL = 50;


        /// <summary>
        /// HTML-encoded double quote, so a search whose quotes arrive encoded is still treated as
        /// an exact-match search by TryUnwrapQuotes.
        /// </summary>
        private const string STRING_QUOT = "&quot;";

        /// <summary>
        /// Returns true for a result that must be dropped when no search text is given: one whose
        /// parent is not the start folder, one whose parent is 0, or the entry named
        /// "&lt;items&gt;". Only a result directly inside the start folder and not named
        /// "&lt;items&gt;" is kept.
        /// </summary>
        internal static bool Filter(IEdmSearchResult5 res, int parentId)
        {
            int currentParentID = res.ParentFolderID;
            // The unsigned XOR is nonzero exactly when the two IDs differ, so this is an
            // inequality test.
            if (((uint)currentParentID ^ (uint)parentId) != 0)
            {
                return true;
            }
            if (currentParentID == 0)
            {
                return true;
            }
            if (res.Name == "<items>")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Walks the search cursor from the first result to the last and appends each kept result
        /// to the shared results list. It returns how many results the cursor produced in total,
        /// kept or not. Callers can run it several times with the same results and collectedIds to
        /// merge searches.
        /// </summary>
        private static int GetSearchResults(PDM pdm, IEdmSearch5 search, List<IEdmSearchResult5> results, HashSet<Tuple<int, EdmObjectType>> collectedIds, Models.FileListFilter searchFilter)
        {
            IEdmSearchResult5 result = search.GetFirstResult();
            Models.FileListFilter.SearchType searchType = searchFilter.GetSearchType();
            int count = 0;

            while (result != null)
            {
                count++;

                // Starts true, so when search text is present only the subfolder branch below can
                // exclude a result. Current-folder and all-folder searches keep everything the
                // vault search returned.
                bool isIncluded = true;

                if (!string.IsNullOrEmpty(searchFilter.Search))
                {
                    // Regular case: Current Folder (no recursive search) - only include if in this folder
                    if (searchType == Models.FileListFilter.SearchType.CurrentFolder &&
                        result.ParentFolderID == search.StartFolderID)
                    {
                        isIncluded = true;
                    }
                    // Current Folder & Subfolders: use LIKE % matching on path (mirrors WebAPI postsql=C.path LIKE '%search%')
                    else if (searchType == Models.FileListFilter.SearchType.CurrentFolderAndSubfolders)
                    {
                        // Looked up again for every result, from the filter's path.
                        IEdmFolder10 currentFolder = pdm.Vault.GetFolder(searchFilter.Path) as IEdmFolder10;
                        // If the folder is not found, the result stays included. Otherwise it is
                        // kept when its path contains the folder's local path as a case-sensitive
                        // substring; for example, folder "C:\V\A" keeps "C:\V\A\B\x.txt".
                        if (currentFolder != null)
                        {
                            // Path-contains check: result is included if its path contains the current folder path
                            isIncluded = result.Path.Contains(currentFolder.LocalPath);
                        }
                    }
                }
                else
                {
                    // No search text: use Filter to exclude folders and root-level duplicates
                    isIncluded = !Filter(result, search.StartFolderID);
                }

                if (isIncluded)
                {
                    // Check for duplicates by ID + ObjectType (files and folders can share the same ID)
                    var key = new Tuple<int, EdmObjectType>(result.ID, result.ObjectType);
                    // HashSet.Add returns false for a key already seen, so an object met again in
                    // this pass, or in an earlier pass sharing the same collectedIds, is added
                    // only once.
                    if (collectedIds.Add(key))
                    {
                        results.Add(result);
                    }
                }

                // Advances the cursor; the loop ends when it returns null.
                result = search.GetNextResult();
            }

            return count;
        }

        /// <summary>
        /// Turns user search text into a SQL LIKE pattern. With forWebApi, the pattern goes to the
        /// web service, where brackets and underscores are escaped as well; without it, the pattern
        /// goes to the client search, where they are escaped only inside quotes. Blank input gives
        /// null. Quoted text takes priority over every setting, then free search, then explicit
        /// wildcards, then the implicit-wildcard setting.
        /// </summary>
        public static string FormatSearch(string search, bool forWebApi = false)
        {
            if (string.IsNullOrWhiteSpace(search))
            {
                return null;
            }

            // Trimming comes first so surrounding spaces neither block quote detection nor end up
            // inside the pattern.
            search = search.Trim();

            if (TryUnwrapQuotes(search, out string quoted))
            {
                // Quoted: exact match only (LIKE with wildcards escaped as literals)
                if (forWebApi)
                {
                    return EscapeForLikeAll(quoted);
                }
                // In a client search only % and _ are bracketed, so "\"a_b%\"" becomes "a[_]b[%]".
                // Bracket characters in the text are left as they are.
                return quoted.Replace("%", "[%]").Replace("_", "[_]");
            }

            // Either * or % counts as a user wildcard; each * is turned into % below.
            bool hasWildcard = search.Contains("*") || search.Contains("%");

            if (Settings.FreeSearch)
            {
                // Free search: always wrap in %...% for LIKE partial matching
                string freeSearch = forWebApi ? EscapeForLikeWildcard(search) : search;
                // Escaping has already run and leaves * alone, so a * the user typed still becomes
                // a wildcard on the next line.
                freeSearch = "%" + freeSearch + "%";
                // For example, "ab*c" becomes "%ab*c%" and then "%ab%c%". "ab*" becomes "%ab%%"
                // and then "%ab%", because collapsing %% stops a trailing wildcard from doubling.
                freeSearch = freeSearch.Replace("*", "%").Replace("%%", "%");
                return freeSearch;
            }

            if (hasWildcard)
            {
                // For example, "ab*" becomes "ab%".
                string wildcard = search.Replace("*", "%").Replace("%%", "%");
                if (forWebApi)
                {
                    // No surrounding % is added for the web service, so "ab*" matches only names
                    // starting with "ab". A % the user typed stays a wildcard because
                    // EscapeForLikeWildcard leaves % alone.
                    wildcard = EscapeForLikeWildcard(wildcard);
                }
                else
                {
                    // In a client search, "ab%" becomes "%ab%%" and then "%ab%", which is a
                    // contains-match.
                    wildcard = ("%" + wildcard + "%").Replace("%%", "%");
                }
                return wildcard;
            }

            // No wildcard, no free search:
            // ImplicitSearchWildcards=true → wrap in % for LIKE partial matching
            // ImplicitSearchWildcards=false → return as-is
            if (Settings.ImplicitSearchWildcards)
            {
                string escaped = forWebApi ? EscapeForLikeWildcard(search) : search;
                // For example, "ab" becomes "%ab%".
                return "%" + escaped + "%";
            }

            // For WebAPI with no wildcards: escape LIKE special chars
            // so bracket literals in file/folder names match correctly
            if (forWebApi)
            {
                // For example, "a_b" becomes "a[_]b", which matches only that exact text.
                return EscapeForLikeAll(search);
            }

            // Returned unchanged, so the client search sees no wildcard at all.
            return search;
        }

        /// <summary>
        /// Detects text wrapped in plain double quotes or in their HTML-encoded form and returns
        /// what lies between them. The length checks require at least one character inside, so a
        /// bare pair of quotes is not treated as quoted and is searched as typed.
        /// </summary>
        private static bool TryUnwrapQuotes(string search, out string result)
        {
            if (search.Length > 2 && search.StartsWith("\"") && search.EndsWith("\""))
            {
                // For example, "\"ab\"" has length 4, and Substring(1, 2) gives "ab".
                result = search.Substring(1, search.Length - 2);
                return true;
            }

            if (search.Length > STRING_QUOT.Length * 2
                        && search.StartsWith(STRING_QUOT)
                        && search.EndsWith(STRING_QUOT))
            {
                // Example: "&quot;ab&quot;" has length 14; starting at 6 and taking 14 - 12 = 2
                // characters yields "ab".
                result = search.Substring(STRING_QUOT.Length, search.Length - STRING_QUOT.Length * 2);
                return true;
            }

            result = null;
            return false;
        }

        /// <summary>
        /// Escapes LIKE bracket and underscore characters for the web service while keeping % as a
        /// wildcard. For example, "[x]_%" becomes "[[]x[]][_]%". Null or empty input is returned as
        /// is.
        /// </summary>
        private static string EscapeForLikeWildcard(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;

            // Sized for the worst case, where every character expands to a three-character bracket
            // form.
            var sb = new StringBuilder(value.Length * 3);
            foreach (var c in value)
            {
                switch (c)
                {
                    case '[': sb.Append("[[]"); break;
                    case ']': sb.Append("[]]"); break;
                    case '_': sb.Append("[_]"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Works like EscapeForLikeWildcard but also brackets %, so the whole text is matched
        /// literally. For example, "50%_a" becomes "50[%][_]a".
        /// </summary>
        private static string EscapeForLikeAll(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;

            var sb = new StringBuilder(value.Length * 3);
            foreach (var c in value)
            {
                switch (c)
                {
                    case '[': sb.Append("[[]"); break;
                    case ']': sb.Append("[]]"); break;
                    case '%': sb.Append("[%]"); break;
                    case '_': sb.Append("[_]"); break;
                    case '\\': // irrelevant without ESCAPE clause
                    case '^':  // irrelevant without ESCAPE clause
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Creates and configures a vault search for the filter; the caller then walks it with
        /// GetSearchResults. The allVersions argument is used only in the variable-search branch,
        /// since free search reads its all-versions flag from settings. Without search text only
        /// the folder, recursion and lock flags are set.
        /// </summary>
        public static IEdmSearch6 BuildSearch(PDM pdm, Models.FileListFilter searchFilter, object allVersions)
        {
            IEdmVault21 v21 = pdm.Vault as IEdmVault21;
            // The newer factory is used when the vault implements IEdmVault21. The cast throws
            // InvalidCastException if the created object does not implement IEdmSearch6.
            IEdmSearch6 search = (IEdmSearch6)((v21 != null)
                ? v21.CreateSearch2()
                : pdm.Vault.CreateSearch());
            if (!string.IsNullOrEmpty(searchFilter.Search))
            {
                if (!Settings.FreeSearch)
                {
                    search.SetToken(EdmSearchToken.Edmstk_AllVersions, allVersions);

                    IEdmSearch9 search9 = search as IEdmSearch9;
                    List<string> variableNames = new List<string>();
                    if (Settings.GetSearchVariables().Count > 0)
                    {
                        foreach (string variable in Settings.GetSearchVariables())
                        {
                            // A configured name of exactly "*" is passed as the literal "0".
                            if (variable.Equals("*"))
                                variableNames.Add("0");
                            else
                            {
                                // Every other non-empty name is trimmed, its backslashes and
                                // double quotes are escaped, and it is wrapped in quotes. For
                                // example, the name Part "No" becomes "Part \"No\"" including the
                                // outer quotes. Null or empty names are skipped.
                                string escapedVariable = variable;
                                if (!string.IsNullOrEmpty(escapedVariable))
                                {
                                    escapedVariable = escapedVariable.Trim();
                                    escapedVariable = escapedVariable.Replace("\\", "\\\\");
                                    escapedVariable = escapedVariable.Replace("\"", "\\\"");
                                    escapedVariable = "\"" + escapedVariable + "\"";
                                    variableNames.Add(escapedVariable);
                                }
                            }
                        }
                    }
                    if (search9 != null)
                    {
                        // Whenever IEdmSearch9 is available, "_Name" is added last, so the text is
                        // also matched against the name. Without IEdmSearch9 no text condition is
                        // added at all, though the all-versions token is still set.
                        variableNames.Add("_Name");
                        search9.AddMultiVariableCondition(variableNames.ToArray(), searchFilter.Search);
                    }
                }
                else
                {
                    // Free search puts the text into the content-word token and takes the
                    // all-versions flag from settings, not from the allVersions argument.
                    bool searchAllVersions = !Settings.OnlySearchLatestVersion;
                    search.SetToken(EdmSearchToken.Edmstk_ContentWord, searchFilter.Search);
                    search.SetToken(EdmSearchToken.Edmstk_AllVersions, searchAllVersions);
                }
            }
            // All-folder searches start at the vault root; every other search type starts at the
            // folder resolved from the filter path.
            int searchId = Models.FileListFilter.SearchType.AllFolders == searchFilter.GetSearchType()
                ? pdm.Vault.RootFolderID
                : pdm.Vault.GetFolderId(searchFilter.Path);
            search.StartFolderID = searchId;
            search.FindFiles = true;
            search.FindFolders = true;
            search.Recursive = searchFilter.Recursive;

            // The lock-state flags come straight from the filter.
            search.FindLockedFiles = searchFilter.Locked;
            search.FindUnlockedFiles = searchFilter.Unlocked;
            return search;
        }

        /// <summary>
        /// Returns the sort selector for client search results. An unknown key gives null, which
        /// sends BuildResponse down the extended-info sort path.
        /// </summary>
        public static Func<IEdmSearchResult5, object> getQuickSort(string sortKey)
        {
            return getFieldMap(sortKey);
        }

        /// <summary>
        /// Maps a column key to a selector on a search result, used for both sorting and grouping.
        /// For files, Path yields the containing folder: Path "C:\V\a\b.txt" with Name "b.txt"
        /// drops its last 6 characters, leaving "C:\V\a". Folders keep their own path.
        /// </summary>
        public static Func<IEdmSearchResult5, object> getFieldMap(string key)
        {
            switch (key)
            {
                case "Name": return m => m.Name;
                case "CheckedOutBy": return m => m.LockedByUserName;
                case "Size": return m => m.FileSize;
                case "Modified": return m => m.FileDate;
                case "Path":
                    return m => m.ObjectType == EdmObjectType.EdmObject_Folder ?
                        m.Path :
                        m.Path.Remove(m.Path.Length - 1 - m.Name.Length);
                case "Version": return m => m.Version;
                case "State": return m => m.StateName;
                default: return null;
            }
        }

        /// <summary>
        /// Builds the selector for browsed objects from the filter's sort key and path.
        /// </summary>
        public static Func<IEdmObject5, object> getQuickSortObj5(Models.FileListFilter filter, int folder_id = 0)
        {
            return getFieldMap_edmObj(filter.Sort, filter.Path, folder_id);
        }

        /// <summary>
        /// Uses the same keys as getFieldMap, but for browsed objects. Size, date and version are
        /// the local values for folder_id, and folders get 0, null or an empty string. Path joins
        /// the filter path and the name and trims slashes, so "/a" and "b" give "a/b". DaysInState
        /// counts whole days from the last transition to now (0 when there is none), so browse
        /// results can sort on it directly, unlike search results.
        /// </summary>
        public static Func<IEdmObject5, object> getFieldMap_edmObj(string key, string path, int folder_id = 0)
        {
            switch (key)
            {
                case "Name": return m => m.Name;
                case "CheckedOutBy": return m => ((m as IEdmFile5)?.LockedByUser == null ? "" : ((IEdmFile5)m).LockedByUser.Name);
                case "Size": return m => (m as IEdmFile5)?.GetLocalFileSize(folder_id) ?? 0;
                case "Modified": return m => (m as IEdmFile5)?.GetLocalFileDate(folder_id) ?? null;
                case "Path":
                    return m => ((path + "/" + m.Name).Trim('/'));
                case "Version": return m => (m as IEdmFile5)?.GetLocalVersionNo(folder_id) ?? 0;
                case "DaysInState": return m => ((m as IEdmFileInternal)?.LastTransitionDate > DateTime.MinValue ? (DateTime.Now - ((IEdmFileInternal)m).LastTransitionDate).Days : 0);
                case "State": return m => ((m as IEdmFile5)?.CurrentState.Name ?? "");
                default: return null;
            }
        }

        /// <summary>
        /// When no simple selector exists, decides between the days-in-state sort and a custom
        /// column sort.
        /// </summary>
        public static bool isDaysInStateSort(string sortKey)
        {
            return sortKey == "DaysInState";
        }

        /// <summary>
        /// Orders by the ObjectType property, found by reflection on T, in descending order, so
        /// files and folders form two blocks before any key is applied. Throws ArgumentException
        /// when T has no such property.
        /// </summary>
        public static IOrderedEnumerable<T> TypeSort<T>(IEnumerable<T> results)
        {
            var prop = typeof(T).GetProperty("ObjectType");
            if (prop != null)
            {
                return results.OrderByDescending(m => prop.GetValue(m));
            }
            else
            {
                throw new ArgumentException("ObjectType property not found.");
            }
        }

        /// <summary>
        /// Sorts by object type, then by the key in the given direction, where true means
        /// ascending. The result is materialized to a list, so later Take and Skip calls reuse the
        /// sorted order without sorting again.
        /// </summary>
        public static IEnumerable<T> QuickSort<T>(Func<T, object> quickSort, IEnumerable<T> results, bool direction)
        {
            var firstSort = TypeSort(results);

            if (direction)
                results = firstSort.ThenBy(quickSort).ToList();
            else
                results = firstSort.ThenByDescending(quickSort).ToList();

            return results;
        }

        /// <summary>
        /// Sorts extended info by days in state; true means ascending. Files and folders are not
        /// separated here.
        /// </summary>
        public static IOrderedEnumerable<Models.FileExtendedInfo> DaysInStateSort(IEnumerable<Models.FileExtendedInfo> updates, bool direction)
        {
            return (direction ?
                updates.OrderBy(kV => kV.DaysInState) :
                updates.OrderByDescending(kV => kV.DaysInState));
        }

        /// <summary>
        /// Sorts by the string in ColumnData at columnIndex. A null ColumnData or a negative index
        /// gives a null key for that item.
        /// </summary>
        public static IOrderedEnumerable<Models.FileExtendedInfo> CustomColumnSort(IEnumerable<Models.FileExtendedInfo> updates, int columnIndex, bool direction)
        {
            return (direction ?
                updates.OrderBy(kV => kV.ColumnData != null && columnIndex >= 0 ? (string)kV.ColumnData[columnIndex] : null) :
                updates.OrderByDescending(kV => kV.ColumnData != null && columnIndex >= 0 ? (string)kV.ColumnData[columnIndex] : null));
        }

        /// <summary>
        /// Runs one search built from the filter and returns its kept results with duplicates
        /// removed. Search text, scope and lock flags all come from the filter.
        /// </summary>
        public static List<IEdmSearchResult5> GetResults(PDM pdm, Models.FileListFilter searchFilter)
        {
            var results = new List<IEdmSearchResult5>();
            var collectedIds = new HashSet<Tuple<int, EdmObjectType>>(); // Track collected results by (file/folder ID, ObjectType)

            // Boxed as object because BuildSearch passes it on to SetToken as an object value.
            object allVersions = !Settings.OnlySearchLatestVersion;
            var search = BuildSearch(pdm, searchFilter, allVersions);

            GetSearchResults(pdm, search, results, collectedIds, searchFilter);

            return results;
        }

        /// <summary>
        /// Helper method to collect PI variables search results for a specific folder and add them to results
        /// </summary>
        public static void IncludeSearchResults(PDM pdm, Models.FileListFilter searchFilter, int folderId, IEdmSearch6 search, List<IEdmSearchResult5> results, HashSet<Tuple<int, EdmObjectType>> collectedIds)
        {
            // Additional Settings: Collect all versions setting
            bool searchAllVersions = !Settings.OnlySearchLatestVersion;
            // With free search, one content search runs from folderId. Otherwise a separate search
            // runs for each configured variable, matching the search text against that one
            // variable. All passes merge into the shared results through collectedIds, so an
            // object that matches several variables appears once.
            if (Settings.FreeSearch)
            {
                // Free Search
                search.Clear();
                search.Recursive = searchFilter.Recursive;
                search.StartFolderID = folderId;
                search.SetToken(EdmSearchToken.Edmstk_ContentWord, searchFilter.Search);
                search.SetToken(EdmSearchToken.Edmstk_AllVersions, searchAllVersions);
                GetSearchResults(pdm, search, results, collectedIds, searchFilter);
            }
            else
            {
                // Regular (PI Variables)
                foreach (string variableName in Settings.GetSearchVariables())
                {
                    // The same search object is reused for every variable, so it is cleared first
                    // and every setting below is applied again.
                    search.Clear();
                    search.FindFiles = true;
                    search.FindFolders = true;
                    search.Recursive = searchFilter.Recursive;
                    search.StartFolderID = folderId;
                    search.FindLockedFiles = true;
                    search.FindUnlockedFiles = true;

                    // Set criteria for each file variable
                    object fileVarName = variableName;
                    object value = searchFilter.Search;
                    // AddVariable takes its arguments by ref, which is why object locals are used.
                    search.AddVariable(ref fileVarName, ref value);
                    search.SetToken(EdmSearchToken.Edmstk_AllVersions, searchAllVersions);
                    GetSearchResults(pdm, search, results, collectedIds, searchFilter);
                }
            }
        }

        /// <summary>
        /// Entry point for a listing. A null result from the web path falls through to the client
        /// path without disabling the web service. Any exception other than a timeout disables the
        /// web service first.
        /// </summary>
        public static Models.FileListResponse GetList(IVaultPrincipal principal, Models.FileListFilter search)
        {
            // Try WebAPI first if available
            if (Settings.IsWebApiEnabled && WebApiAuthenticationService.IsWebApiAvailable)
            {
                try
                {
                    using (var perfTimer = new PerformanceMetrics.PerformanceTimer("FileList.GetListWebAPI", principal?.Username, $"Path={search?.Path}"))
                    {
                        var webApiResult = GetFullWebApiResponse(principal, search);
                        if (webApiResult != null)
                        {
                            // WebAPI succeeded
                            return webApiResult;
                        }
                    }
                }
                catch (WebApiAuthenticationService.WebApiTimeoutException timeoutEx)
                {
                    // Timeout means server is busy with a large query, not unreachable.
                    // Do NOT fall back to COM — it would attempt the same heavy query and timeout too.
                    Logger.WriteLog(new Logger.LogMessage(Logger.MessageSeverity.Warning, "FileListService.GetList", $"WebAPI timeout after 200 sec, skipping COM fallback: {timeoutEx.Message}"));
                    // Status -1 tells the caller the listing failed and carries the message to
                    // show.
                    return new Models.FileListResponse() { Status = -1, Error = "Search timed out. Please narrow your search criteria." };
                }
                catch (Exception ex)
                {
                    // WebAPI call failed
                    // Continue to COM method
                    WebApiAuthenticationService.DisableWebApi($"FileListService.GetFullWebApiResponse exception: {ex.Message}");
                }
            }

            // Fallback to COM method
            using (var perfTimer = new PerformanceMetrics.PerformanceTimer("FileList.GetListCOM", principal?.Username, $"Path={search?.Path}"))
            {
                // Blocks until the worker has produced the first filled page or an error.
                return GetComResponse(principal, search);
            }
        }

        /// <summary>
        /// Starts BuildResponseTask on a new MTA thread, with the response object as its argument,
        /// then polls Status every RESPONSE_SLEEP_INTERVAL milliseconds. The worker sets Status to
        /// 1 once a first page is filled, or to -1 on error. The method returns at that point even
        /// though the worker may still be filling later pages of the same response.
        /// </summary>
        private static Models.FileListResponse GetComResponse(IVaultPrincipal principal, Models.FileListFilter search)
        {
            Models.FileListResponse response = new Models.FileListResponse();
            response.principal = principal;
            response.filter = search;

            Thread thread = new Thread(new ParameterizedThreadStart(BuildResponseTask));
            thread.SetApartmentState(ApartmentState.MTA);

            thread.Start(response);

            // There is no time limit here; only the worker changing Status ends the loop.
            while (response.Status == 0)
            {
                Thread.Sleep(RESPONSE_SLEEP_INTERVAL);
            }

            return response;
        }

        #region WebApi.GetList

        /// <summary>
        /// Builds the whole listing from the web service. Returns null whenever any step fails,
        /// which makes GetList fall back to the client API; a timeout throws instead.
        /// </summary>
        private static Models.FileListResponse GetFullWebApiResponse(IVaultPrincipal principal, Models.FileListFilter filter)
        {
            // Verify WebAPI is ready and authenticated for this vault
            if (!WebApiAuthenticationService.IsWebApiAvailable)
            {
                return null;
            }

            // Get authenticated user for this session (authenticates on-demand if needed)
            int userId = WebApiAuthenticationService.GetOrAuthenticateUser(principal);
            // A userId of 0 means authentication failed. The value is passed by ref to later
            // calls, which may replace it after re-authenticating.
            if (userId == 0)
            {
                // Failed to authenticate user for this vault
                return null;
            }

            // Resolve folder ID - try to get from path
            int folderId = 1; // Root by default
            // Empty and root paths keep folder ID 1. Any other path is converted and resolved by
            // the service; for example, "/Projects/A" becomes "Projects\A".
            if (!string.IsNullOrEmpty(filter.Path) && filter.Path != "/")
            {
                // Convert path to PDM path format
                var webApiPath = filter.Path.TrimStart('/').Replace('/', '\\');

                // Get folder info from path using API endpoint (POST with JSON body)
                using (var infoResponse = ExecuteDataCall(() =>
                {
                    // The request is built inside a factory so ExecuteDataCall can create a fresh
                    // one for each retry, since an HttpRequestMessage cannot be sent twice.
                    var request = WebApiAuthenticationService.CreateAuthenticatedRequest(HttpMethod.Post, $"api/{principal.Vault}/Web2/folders/infofrompath", principal);
                    // The body is the path serialized as a JSON string, so its backslashes are
                    // doubled in the JSON text.
                    var content = new StringContent(JsonConvert.SerializeObject(webApiPath), Encoding.UTF8, "application/json");
                    request.Content = content;
                    return request;
                }, principal, ref userId))
                {
                    if (infoResponse == null || !infoResponse.IsSuccessStatusCode)
                    {
                        return null;
                    }

                    var folders = JsonConvert.DeserializeObject<List<ObjectInfoWeb2>>(infoResponse.Content.ReadAsStringAsync().Result);
                    // A null or empty list leaves folder ID 1 in place, so an unresolved path
                    // lists the root.
                    if (folders != null && folders.Any())
                    {
                        // Use the last folder in the path (the target folder), not any intermediate matches
                        folderId = folders.Last().Id;
                    }
                }
            }


            // Build the WebAPI request
            string columnSet = Settings.ColumnSetName?.Trim() ?? "";


            BrowseInfoWeb2 browseInfo = null;

            // Use Web2 endpoints to get custom column data alongside details
            string endpoint;
            // When settings name a column set, the browse call also asks for its custom column
            // values, with the name URL-escaped. Search mode does not use this endpoint; the
            // search call passes the column set as its own query parameter.
            if (!string.IsNullOrEmpty(columnSet))
                endpoint = $"api/{principal.Vault}/Web2/folders/{folderId}/browse?customColSet={Uri.EscapeDataString(columnSet)}";
            else
                endpoint = $"api/{principal.Vault}/Web2/folders/{folderId}/browse";


            // With search text, the variables are searched by POST; otherwise the folder is
            // browsed by GET. Both results deserialize to BrowseInfoWeb2, and a failed call or a
            // null body returns null.
            if (!string.IsNullOrEmpty(filter.Search))
            {
                // Search mode - use POST with JSON body
                // WebAPI uses SQL wildcards: % is wildcard, * is not
                // Escape LIKE special chars so bracket literals like [SomeTag] match correctly
                string wildcardSearch = FormatSearch(filter.Search, forWebApi: true);

                // Convert path to PDM path format
                var webApiPath = string.IsNullOrEmpty(filter.Path) ? "\\" : filter.Path.TrimStart('/').Replace('/', '\\');

                // Name and every variable carry the same LIKE pattern, and the operand is OR. The
                // latest-version setting chooses between versions matching the criteria and all
                // versions.
                var searchModel = new Models.WebApi.SearchVariablesModel
                {
                    Name = wildcardSearch,
                    StartPath = webApiPath,
                    ObjectTypeCriteria = SearchObjectTypeCriteria.FileAndFolder,
                    PathCriteria = MapSearchPathCriteria(filter),
                    VersionCriteria = Settings.OnlySearchLatestVersion
                        ? Models.WebApi.SearchVersionCriteria.VersionsMatchingSearchCriteria
                        : Models.WebApi.SearchVersionCriteria.AllVersions,
                    SearchOperand = Models.WebApi.SearchOperand.OR,
                    Variables = BuildSearchVariables(wildcardSearch) ?? new List<Models.WebApi.SearchVariable>()
                };

                // Unlike ExecuteDataCall, this call can throw WebApiTimeoutException, which
                // GetList catches to skip the client fallback.
                using (var searchResponse = ExecuteSearchCall(
                    string.IsNullOrEmpty(columnSet) 
                        ? $"api/{principal.Vault}/Web2/searchvariables" 
                        : $"api/{principal.Vault}/Web2/searchvariables?colSetName={Uri.EscapeDataString(columnSet)}", 
                    JsonConvert.SerializeObject(searchModel), 
                    principal, 
                    ref userId))
                {
                    if (searchResponse == null || !searchResponse.IsSuccessStatusCode)
                    {
                        return null;
                    }
                    var jsonResult = searchResponse.Content.ReadAsStringAsync().Result;
                    browseInfo = JsonConvert.DeserializeObject<Models.WebApi.BrowseInfoWeb2>(jsonResult);
                }

                if (browseInfo == null)
                {
                    return null;
                }
            }
            else
            {
                // Browse mode - use GET with query parameters
                using (var detailsResponse = ExecuteDataCall(() => WebApiAuthenticationService.CreateAuthenticatedRequest(HttpMethod.Get, endpoint, principal), principal, ref userId))
                {
                    if (detailsResponse == null || !detailsResponse.IsSuccessStatusCode)
                    {
                        return null;
                    }

                    var jsonResult = detailsResponse.Content.ReadAsStringAsync().Result;
                    browseInfo = JsonConvert.DeserializeObject<Models.WebApi.BrowseInfoWeb2>(jsonResult);
                }

                if (browseInfo == null)
                {
                    return null;
                }
            }

            // A body without object infos yields an empty listing rather than a failure.
            var objectInfos = browseInfo.ObjectInfos ?? new List<ObjectInfoWeb2>();

            // Get folder rights via WebAPI permissions endpoint
            // This returns canCreateChild and canDelete permissions
            var folderRights = GetFolderRightsFromWebApi(principal, userId, folderId);
            // Without folder rights the whole web result is dropped, so the client path runs
            // instead.
            if (folderRights == null)
                return null;

            var response = new Models.FileListResponse()
            {
                principal = principal,
                filter = filter,
                Status = 1,
                FolderRights = folderRights
            };

            // Extract columns from colset for custom column data
            // Exclude variable columns that are already handled as hardcoded columns
            List<ColInfo> columnsToSend = null;
            if (browseInfo.CustomColInfo?.ColumnSetData?.Columns != null && browseInfo.CustomColInfo.ColumnSetData.Columns.Any())
            {
                // Column types of columns the page already shows from fixed fields. A column is
                // kept if it is a PI variable column (ColType 0) or if its absolute VarID is not
                // in this set.
                var preDefinedColTypes = new HashSet<int> { 1, 2, 3, 4, 5, 6, 7, 32 };

                // Ordered by column Number. GetCustomFieldsForObject and the custom column sort
                // both index into this order.
                columnsToSend = browseInfo.CustomColInfo.ColumnSetData.Columns
                    .Where(c => c.ColType == 0 || !preDefinedColTypes.Contains(Math.Abs(c.VarID)))
                    .OrderBy(c => c.Number)
                    .ToList();

                // Convert to EdmListCol
                response.Columns = columnsToSend.Select(c => new EdmListCol
                {
                    mbsCaption = c.Name,
                    mlVariableID = c.VarID,
                    meColType = c.ColType == 0 ? EdmColType.EdmColType_PI : (EdmColType)Math.Abs(c.VarID),
                    meVarType = (EdmVariableType)c.VarType,
                    mlWidth = c.DefWidth,
                    mlEdmListColFlags = c.Flags
                })
                .ToArray();
            }

            // Apply sorting if specified
            var quickSort = getQuickSortForObjectInfo(filter.Sort);
            // A built-in key sorts folders before files, then by that key. An unknown non-empty
            // key is tried as a custom column name, falling back to name order. With no key at
            // all, the server's order is kept.
            if (quickSort != null)
            {
                objectInfos = filter.ASC
                    ? objectInfos.OrderByDescending(m => m.Type == ObjectType.Folder ? 1 : 0).ThenBy(quickSort).ToList()
                    : objectInfos.OrderByDescending(m => m.Type == ObjectType.Folder ? 1 : 0).ThenByDescending(quickSort).ToList();
            }
            else if (!string.IsNullOrEmpty(filter.Sort))
            {
                // Check if sorting by custom column
                var columnIndex = FindCustomColumnIndex(filter.Sort, columnsToSend);
                if (columnIndex >= 0)
                {
                    var fileColValues = BuildColumnValueLookup(browseInfo.CustomColInfo.ColValuesFiles);
                    var folderColValues = BuildColumnValueLookup(browseInfo.CustomColInfo.ColValuesFolders);
                    // The lookups cover the whole result, so every item gets a sort key whatever
                    // page it later lands on.
                    objectInfos = CustomColumnSortForObjectInfo(objectInfos, columnIndex, filter.ASC, fileColValues, folderColValues, columnsToSend);
                }
                else
                {
                    // Default sort by name
                    objectInfos = filter.ASC
                        ? objectInfos.OrderByDescending(m => m.Type == ObjectType.Folder ? 1 : 0).ThenBy(m => m.Name).ToList()
                        : objectInfos.OrderByDescending(m => m.Type == ObjectType.Folder ? 1 : 0).ThenByDescending(m => m.Name).ToList();
                }
            }

            // Handle group by
            var groupBy = getGroupByForObjectInfo(filter.GroupBy);
            if (groupBy != null)
            {
                // Create grouped pages
                var quickSortForGroups = getQuickSortForObjectInfo(filter.Sort) ?? (m => m.Name);
                // Items inside each group are re-sorted by the sort key, or by name when the key
                // is not built-in, and folders are not put first within a group. Groups come in
                // the order in which their first member appears in objectInfos.
                var groupedPages = CreateGroupedPagesFromObjectInfo(objectInfos, groupBy, quickSortForGroups, filter.ASC, PAGE_SIZE_FIRST, PAGE_SIZE, principal, browseInfo.CustomColInfo, columnsToSend);
                response.Pages.AddRange(groupedPages);
            }
            else
            {
                // Create regular pages
                var pages = CreatePagesFromObjectInfo(objectInfos, PAGE_SIZE_FIRST, principal, browseInfo.CustomColInfo, columnsToSend);
                // Without grouping, the list is cut into a first page of PAGE_SIZE_FIRST items
                // followed by the later pages.
                response.Pages.AddRange(pages);
            }

            return response;
        }

        /// <summary>
        /// Sends a request built by createRequest, making up to three attempts. Any 401 carrying
        /// one of the two known messages disables the web service. Any other 401 re-authenticates,
        /// writes the new ID back through userId, and retries. Other statuses, including errors,
        /// are returned for the caller to check. A send failure disables the service and returns
        /// null, except a client timeout, which propagates to the caller.
        /// </summary>
        private static System.Net.Http.HttpResponseMessage ExecuteDataCall(Func<System.Net.Http.HttpRequestMessage> createRequest, IVaultPrincipal principal, ref int userId)
        {
            System.Net.Http.HttpResponseMessage response = null;
            var client = WebApiAuthenticationService.GetHttpClient();

            for (int attempt = 0; attempt < 3; attempt++)
            {
                // Stops as soon as another call has disabled the web service.
                if (!WebApiAuthenticationService.IsWebApiAvailable)
                {
                    return null;
                }

                try
                {
                    using (var request = createRequest())
                    {
                        // Blocking on .Result wraps failures such as a client timeout in
                        // AggregateException. The catch below turns them into a disabled web
                        // service, except a client timeout, which goes to the caller.
                        response = client.SendAsync(request).Result;
                    }
                }
                catch (Exception ex) when (!(ex is AggregateException && ex.InnerException is TaskCanceledException))
                {
                    WebApiAuthenticationService.DisableWebApi($"WebAPI Execute data call failed: {ex.Message}");
                    return null;
                }

                // Bad gateway and service unavailable count as transient: they get two retries two
                // seconds apart, and the web service is disabled if the last attempt fails too.
                if (response.StatusCode == System.Net.HttpStatusCode.BadGateway ||
                    response.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable)
                {
                    if (attempt < 3 - 1)
                    {
                        // The discarded response is disposed before the retry replaces it.
                        response?.Dispose();
                        System.Threading.Thread.Sleep(2000);
                        continue;
                    }
                    else
                    {
                        WebApiAuthenticationService.DisableWebApi($"WebAPI Execute data call failed after 3 retries: {response.StatusCode}");
                        return null;
                    }
                }

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // The body is read to tell configuration errors, which retrying cannot cure,
                    // apart from an expired token.
                    var unauthorizedContent = response.Content.ReadAsStringAsync().Result;

                    // Check for vault not configured or BETA expired - these are fatal, don't retry
                    if (unauthorizedContent.Contains("Vault not configured on the Web API server"))
                    {
                        WebApiAuthenticationService.DisableWebApi($"Vault not configured on WebAPI server");
                        return null;
                    }

                    if (unauthorizedContent.Contains("BETA version expired"))
                    {
                        WebApiAuthenticationService.DisableWebApi($"WebAPI BETA version expired");
                        return null;
                    }

                    // Otherwise it's a token expiry, retry authentication
                    response?.Dispose();
                    // Re-authentication may return a different user ID, which the caller sees
                    // through the ref parameter; 0 means it failed.
                    userId = WebApiAuthenticationService.ReAuthenticate(principal);
                    if (userId == 0)
                    {
                        return null;
                    }
                    continue;
                }

                // Any status other than 502, 503 or 401 ends the loop with that response.
                break;
            }

            return response;
        }

        /// <summary>
        /// Executes a search POST call. When the Web API
        /// times out server-side it returns HTTP 500 — we treat that as a
        /// WebApiTimeoutException so the caller can surface a clean message
        /// instead of a raw EPDM internal error.
        /// </summary>
        private static System.Net.Http.HttpResponseMessage ExecuteSearchCall(
            string url,
            string jsonContent,
            IVaultPrincipal principal,
            ref int userId)
        {
            // ExecuteDataCall catches other send exceptions but lets a client timeout through to
            // the AggregateException filter below.
            System.Net.Http.HttpResponseMessage response;
            try
            {
                // The factory captures url and jsonContent, so every retry posts an identical
                // body.
                response = ExecuteDataCall(() =>
                {
                    var req = WebApiAuthenticationService.CreateAuthenticatedRequest(HttpMethod.Post, url, principal);
                    req.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");
                    return req;
                }, principal, ref userId);
            }
            catch (AggregateException ex) when (ex.InnerException is TaskCanceledException)
            {
                // A client-side timeout arrives here as the AggregateException that
                // ExecuteDataCall lets through.
                throw new WebApiAuthenticationService.WebApiTimeoutException("WebAPI search timed out (client timeout)", ex);
            }

            // The Web API wraps SQL timeout exceptions in an HTTP 500 response.
            // Detect this and convert to a WebApiTimeoutException so the upstream
            // caller can skip the COM fallback and return a user-friendly message.
            if (response?.StatusCode == System.Net.HttpStatusCode.InternalServerError)
            {
                // The body is read only for a 500; every other response is returned untouched for
                // the caller's status check.
                var content = response.Content.ReadAsStringAsync().Result;
                // Either text in the body counts as a server-side timeout. Any other 500 body is
                // returned as an ordinary failed response.
                if (content.Contains("The wait operation timed out") ||
                    content.Contains("Timeout expired"))
                {
                    response.Dispose();
                    throw new WebApiAuthenticationService.WebApiTimeoutException(
                        $"WebAPI search timed out: {content}");
                }
            }

            return response;
        }

        /// <summary>
        /// Maps the filter's search scope to the web search's path criteria; an unmatched type
        /// searches all folders.
        /// </summary>
        private static Models.WebApi.SearchPathCriteria MapSearchPathCriteria(Models.FileListFilter filter)
        {
            switch (filter.GetSearchType())
            {
                case Models.FileListFilter.SearchType.CurrentFolder:
                    return Models.WebApi.SearchPathCriteria.CurrentFolder;
                case Models.FileListFilter.SearchType.CurrentFolderAndSubfolders:
                    return Models.WebApi.SearchPathCriteria.CurrentFolderAndSubFolders;
                case Models.FileListFilter.SearchType.AllFolders:
                    return Models.WebApi.SearchPathCriteria.AllFolders;
                default:
                    return Models.WebApi.SearchPathCriteria.AllFolders;
            }
        }

        /// <summary>
        /// Builds search variables using existing Settings.GetSearchVariables()
        /// Mirrors COM logic: variable names from config, search text applied to all
        /// </summary>
        private static List<Models.WebApi.SearchVariable> BuildSearchVariables(string searchText)
        {
            // Always returns a list, which is empty when no variable is configured. Null or
            // whitespace names are skipped. Each kept name gets the same already-formatted LIKE
            // pattern, not the raw search text.
            var variables = new List<Models.WebApi.SearchVariable>();

            // Use existing Settings infrastructure
            var searchVariableNames = Settings.GetSearchVariables();
            
            if (searchVariableNames == null || !searchVariableNames.Any())
            {
                return variables; // No variables configured
            }

            // Mirror COM logic: each variable gets the same search text
            foreach (var variableName in searchVariableNames)
            {
                if (!string.IsNullOrWhiteSpace(variableName))
                {
                    variables.Add(new Models.WebApi.SearchVariable
                    {
                        VariableName = variableName,
                        SearchValue = searchText
                    });
                }
            }

            return variables;
        }

        /// <summary>
        /// Reads the folder's permissions and converts them to the dictionary that
        /// FileListResponse.FolderRights holds. userId arrives by value, so a re-authentication
        /// inside ExecuteDataCall updates only this method's copy. Null signals any failure, which
        /// makes the caller drop the web result.
        /// </summary>
        private static Dictionary<string, bool> GetFolderRightsFromWebApi(IVaultPrincipal principal, int userId, int folderId)
        {
            // Create request for folders/{folderId}/permissions endpoint
            using (var permissionResponse = ExecuteDataCall(
                () => WebApiAuthenticationService.CreateAuthenticatedRequest(
                    HttpMethod.Get, 
                    $"api/{principal.Vault}/Web2/folders/{folderId}/permissions", 
                    principal), 
                principal, 
                ref userId))
            {
                if (permissionResponse == null || !permissionResponse.IsSuccessStatusCode)
                {
                    return null; // Permission check failed - fallback will be triggered by caller
                }

                try
                {
                    var jsonResult = permissionResponse.Content.ReadAsStringAsync().Result;
                    var permissions = JsonConvert.DeserializeObject<Models.WebApi.FolderPermissionWeb2>(jsonResult);
                    if (permissions == null)
                        return null;

                    return permissions.ToDictionary();
                }
                catch (Exception ex)
                {
                    Logger.WriteLog(new Logger.LogMessage(Logger.MessageSeverity.Error, "GetFolderRightsFromWebApi", $"Failed to parse folder permissions: {ex.Message}"));
                    return null; // Parse error - fallback will be triggered by caller
                }
            }
        }

        /// <summary>
        /// Returns the sort selector for web results: the client path's keys plus DaysInState. Size
        /// is 0 for every folder, so folders sort together. DaysInState is computed from the
        /// current time when the sort runs.
        /// </summary>
        public static Func<Models.WebApi.ObjectInfoWeb2, object> getQuickSortForObjectInfo(string sortKey)
        {
            switch (sortKey)
            {
                case "Name": return m => m.Name;
                case "CheckedOutBy": return m => (!string.IsNullOrEmpty(m.LockedByName) ? m.LockedByName : "");
                case "Size": return m => m.Type == ObjectType.File ? m.Size : 0L;
                case "Modified": return m => m.ModifiedDate;
                case "Path": return m => m.Path;
                case "Version": return m => m.Version;
                case "State": return m => m.State;
                case "DaysInState": return m => (m.LastTransitionDate > DateTime.MinValue ? (DateTime.Now - m.LastTransitionDate).Days : 0);
                default: return null;
            }
        }

        /// <summary>
        /// Matches the sort key against column names, ignoring case, in display order. The first
        /// match wins, and -1 means no match or no columns.
        /// </summary>
        private static int FindCustomColumnIndex(string sortKey, List<ColInfo> columns)
        {
            if (columns == null || !columns.Any())
                return -1;

            for (int i = 0; i < columns.Count; i++)
            {
                if (columns[i].Name.Equals(sortKey, StringComparison.OrdinalIgnoreCase))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Maps each object ID to its list of PI variable values, turning a null list into an empty
        /// one. ToDictionary throws ArgumentException if one list holds the same ObjectId twice.
        /// Files and folders are looked up in separate dictionaries, matching the separate lists in
        /// the response.
        /// </summary>
        private static Dictionary<int, List<string>> BuildColumnValueLookup(List<ColumnValuePair> colValues)
        {
            if (colValues == null || !colValues.Any())
                return new Dictionary<int, List<string>>();

            return colValues.ToDictionary(
                cv => cv.ObjectId,
                cv => cv.Values ?? new List<string>()
            );
        }

        /// <summary>
        /// Sorts folders before files, then by the chosen custom column's value using
        /// NaturalSortComparer. For a PI variable column, the value's position in the object's list
        /// equals the number of PI columns before it. For a predefined column, the value comes from
        /// GetCustomFieldsForObject, the same text the page shows.
        /// </summary>
        private static List<ObjectInfoWeb2> CustomColumnSortForObjectInfo(
            List<ObjectInfoWeb2> items,
            int columnIndex,
            bool ascending,
            Dictionary<int, List<string>> fileColValues,
            Dictionary<int, List<string>> folderColValues,
            List<ColInfo> columnsToSend)
        {
            Func<ObjectInfoWeb2, string> getColumnValue = item =>
            {
                List<string> values = null;

                // Get column values based on item type
                if (item.Type == ObjectType.Folder && folderColValues != null)
                    folderColValues.TryGetValue(item.Id, out values);
                else if (item.Type == ObjectType.File && fileColValues != null)
                    fileColValues.TryGetValue(item.Id, out values);

                // A predefined column's value is not in the list; it is taken as the page shows it.
                if (columnsToSend[columnIndex].ColType != 0)
                    return GetCustomFieldsForObject(item, fileColValues, folderColValues, columnsToSend)[columnIndex];

                // A PI column on an object with no values in its lookup sorts as an empty string.
                if (values == null)
                    return string.Empty;

                // Map column index to PI variable value index
                int valueIndex = 0;
                // Example: columns [PI, predefined, PI] and columnIndex 2 give valueIndex 1, the
                // second value.
                for (int i = 0; i < columnIndex && i < columnsToSend.Count; i++)
                {
                    if (columnsToSend[i].ColType == 0) // PI variable
                        valueIndex++;
                }

                // Return the PI variable value at that index
                if (valueIndex >= 0 && valueIndex < values.Count)
                    return values[valueIndex] ?? "";
                    
                return "";
            };

            // Custom sort comparer that handles alphanumeric strings correctly
            var comparer = new NaturalSortComparer();
            
            // Sort folders first, then by column value (with natural sorting for alphanumeric)
            return ascending
                ? items.OrderByDescending(m => m.Type == ObjectType.Folder ? 1 : 0).ThenBy(getColumnValue, comparer).ToList()
                : items.OrderByDescending(m => m.Type == ObjectType.Folder ? 1 : 0).ThenByDescending(getColumnValue, comparer).ToList();
        }

        /// <summary>
        /// Natural sort comparer that treats strings and numbers intelligently
        /// Handles alphanumeric strings like "jy8", "jz10" correctly
        /// </summary>
        private class NaturalSortComparer : IComparer<string>
        {
            /// <summary>
            /// Compares numerically only when both whole strings parse as doubles under the current
            /// culture, so "9" sorts before "10". Otherwise it compares ordinally ignoring case, so
            /// "jy8" and "jz10" are ordered as text and "a10" sorts before "a9". Null sorts before
            /// any string, and equal strings, including two nulls, compare as 0.
            /// </summary>
            public int Compare(string x, string y)
            {
                // Handle nulls
                if (x == y) return 0;
                if (x == null) return -1;
                if (y == null) return 1;

                // Try to parse as numbers first
                bool xIsNumber = double.TryParse(x, out double xNum);
                bool yIsNumber = double.TryParse(y, out double yNum);

                // If both are numbers, compare numerically
                if (xIsNumber && yIsNumber)
                {
                    return xNum.CompareTo(yNum);
                }

                // Otherwise, use ordinal ignore-case string comparison
                return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Returns the group-by key for web results. Path groups a file under its parent folder:
        /// "\a\b\c.txt" becomes "a/b/c.txt" and groups under "a/b", while a file with no folder
        /// part, such as "c.txt", groups under "/". Folders group under their own path.
        /// </summary>
        private static Func<ObjectInfoWeb2, object> getGroupByForObjectInfo(string groupByKey)
        {
            switch (groupByKey)
            {
                case "Name": return m => m.Name;
                case "CheckedOutBy": return m => m.LockedByName ?? "";
                case "Size": return m => m.Type == ObjectType.File ? m.Size : 0L;
                case "Modified": return m => m.ModifiedDate;
                case "Path": return m =>
                {
                    var path = m.Path?.TrimStart('\\').Replace('\\', '/') ?? "";
                    return m.Type == ObjectType.Folder ? path : (path.LastIndexOf('/') > 0 ? path.Substring(0, path.LastIndexOf('/')) : "/");
                };
                case "Version": return m => m.Version;
                case "State": return m => m.State ?? "";
                case "DaysInState": return m => (m.LastTransitionDate > DateTime.MinValue ? (DateTime.Now - m.LastTransitionDate).Days : 0);
                default: return null;
            }
        }

        /// <summary>
        /// Fills pages group by group, never splitting a group. A page closes once the added items
        /// push the running budget below zero, or at the last group, so a page can exceed its size;
        /// Groups records how many groups it holds. For example, with firstPageSize 60 and groups
        /// of 40, 30 and 50: the 40 leaves 20, the 30 drives it to -10 and closes a page of 70
        /// items in 2 groups, and the 50 closes the last page.
        /// </summary>
        private static List<Models.FileListModelPage> CreateGroupedPagesFromObjectInfo(List<ObjectInfoWeb2> items, Func<ObjectInfoWeb2, object> groupBy, Func<ObjectInfoWeb2, object> sortBy, bool ascending, int firstPageSize, int pageSize, IVaultPrincipal principal, CustomColInfo customColInfo = null, List<ColInfo> columnsToSend = null)
        {
            var pages = new List<Models.FileListModelPage>();
            var grouped = items.GroupBy(groupBy).ToList();

            // An empty item list yields no groups.
            if (!grouped.Any())
            {
                // No groups; create one empty page to signal completion
                pages.Add(CreatePageFromObjectInfo(new List<ObjectInfoWeb2>(), principal, customColInfo, columnsToSend));
                return pages;
            }

            var pageItems = new List<ObjectInfoWeb2>();
            var sizeLeft = firstPageSize;
            var groupIndex = 0;
            var groupsLeft = grouped.Count;

            foreach (var group in grouped)
            {
                var sorted = ascending ? group.OrderBy(sortBy).ToList() : group.OrderByDescending(sortBy).ToList();
                pageItems.AddRange(sorted);
                groupIndex++;
                groupsLeft--;
                sizeLeft -= sorted.Count;

                if (sizeLeft < 0 || groupsLeft == 0)
                {
                    var page = CreatePageFromObjectInfo(pageItems, principal, customColInfo, columnsToSend);
                    page.Groups = groupIndex;
                    pages.Add(page);
                    pageItems = new List<ObjectInfoWeb2>();
                    sizeLeft = pageSize;
                    groupIndex = 0;
                }
            }

            return pages;
        }

        /// <summary>
        /// Always returns at least one page, though the first may be empty. Later pages hold
        /// PAGE_SIZE items each, so 550 items give pages of 60, 240, 240 and 10 with the default
        /// sizes.
        /// </summary>
        private static List<Models.FileListModelPage> CreatePagesFromObjectInfo(List<ObjectInfoWeb2> items, int pageSize, IVaultPrincipal principal, CustomColInfo customColInfo = null, List<ColInfo> columnsToSend = null)
        {
            var pages = new List<Models.FileListModelPage>();
            var remaining = items.AsEnumerable();

            // First page
            var firstPageItems = remaining.Take(pageSize).ToList();
            pages.Add(CreatePageFromObjectInfo(firstPageItems, principal, customColInfo, columnsToSend));

            remaining = remaining.Skip(pageSize);

            // Subsequent pages
            while (remaining.Any())
            {
                var nextPageItems = remaining.Take(PAGE_SIZE).ToList();
                pages.Add(CreatePageFromObjectInfo(nextPageItems, principal, customColInfo, columnsToSend));
                remaining = remaining.Skip(PAGE_SIZE);
            }

            return pages;
        }

        /// <summary>
        /// Converts web results to FileListModel objects on a page with Status 1, since every field
        /// comes from the web response and nothing remains to be filled. Fields the web result does
        /// not carry get fixed values, such as no file status and no right to undo or check in for
        /// other users.
        /// </summary>
        private static Models.FileListModelPage CreatePageFromObjectInfo(List<ObjectInfoWeb2> pageItems, IVaultPrincipal principal, CustomColInfo customColInfo = null, List<ColInfo> columnsToSend = null)
        {
            var page = new Models.FileListModelPage()
            {
                Key = Guid.NewGuid().ToString(),
                Status = 1, // Cached/complete for WebAPI
                Count = pageItems.Count,
                Models = new List<FileListModel>()
            };

            // Build column value lookups if custom column data is available
            Dictionary<int, List<string>> fileColValues = null;
            Dictionary<int, List<string>> folderColValues = null;

            if (customColInfo != null)
            {
                fileColValues = BuildColumnValueLookup(customColInfo.ColValuesFiles);
                folderColValues = BuildColumnValueLookup(customColInfo.ColValuesFolders);
            }

            // Use reflection to set the private _hashedModel field in FileListModel
            var hashField = typeof(Models.FileListModel).GetField("_hashedModel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            
            foreach (var objInfo in pageItems)
            {
                // The true argument lets Activator use a non-public parameterless constructor.
                var model = Activator.CreateInstance(typeof(FileListModel), true) as FileListModel;

                // For example, "\a\b" becomes "a/b", the slash form used by both the model and the
                // cache hash.
                var path = objInfo.Path?.TrimStart('\\').Replace('\\', '/') ?? "";

                model.Id = objInfo.Id;
                model.Name = objInfo.Name;
                model.Path = path;
                model.Size = objInfo.Size;
                model.Modified = objInfo.ModifiedDate;
                model.LocalModifiedDate = objInfo.ModifiedDate;
                model.Version = objInfo.Version;
                model.LatestVersion = objInfo.Version;
                model.Type = objInfo.Type == ObjectType.File ? FileModelType.File : FileModelType.Folder;
                model.Locked = objInfo.IsLocked == 1;
                model.IsShared = objInfo.IsShared == 1;
                model.CheckedOutBy = objInfo.LockedByName ?? "";
                model.LockedBy = objInfo.LockedByName ?? "";
                // Compared with the signed-in user's name, ignoring case.
                model.LockedByMe = !string.IsNullOrEmpty(objInfo.LockedByName) && objInfo.LockedByName.Equals(principal.Username, StringComparison.OrdinalIgnoreCase);
                model.State = new FileState { Name = objInfo.State, ID = objInfo.StateId };
                // Whole days from the last transition to the moment the page is built; 0 when no
                // transition date is set.
                model.DaysInState = objInfo.LastTransitionDate > DateTime.MinValue ? (DateTime.Now - objInfo.LastTransitionDate).Days : 0;
                model.LastHistory = objInfo.LastTransitionDate;
                model.FileStatus = StatusType.Nothing; // Not computed from WebAPI
                model.CanSeeThisFile = true;
                model.PrivateStateFile = false;
                model.CanUndoOrCheckInForOtherUser = false;
                model.IsRootModel = false;
                model.Category = objInfo.Category ?? "";
                model.CheckedOutIn = objInfo.CheckedOutIn ?? "";
                model.FileType = objInfo.FileType ?? "";

                // Extract custom column data if available
                model.CustomFields = GetCustomFieldsForObject(objInfo, fileColValues, folderColValues, columnsToSend);

                // Set _hashedModel using reflection
                if (hashField != null)
                {
                    // The hash is built from the version, path, name, extension without its dot,
                    // vault name and modified date. If the private field is not found, the model
                    // is left without a hash.
                    var hash = File.FileCache.CachedFile.GetHash(Convert.ToString(objInfo.Version), path, objInfo.Name, Path.GetExtension(objInfo.Name)?.TrimStart('.') ?? "", principal.Vault, objInfo.ModifiedDate);
                    hashField.SetValue(model, hash);
                }

                page.Models.Add(model);
            }

            return page;
        }

        /// <summary>
        /// Produces one string per column in columnsToSend, in the same order. PI variable columns
        /// take values from the object's lookup list in sequence. Predefined columns are read from
        /// the web result by VarID, and any unhandled ID gives "". For example, columns [PI, VarID
        /// -10, PI] with values ["A","B"] give ["A", the file type, "B"], and missing values become
        /// "".
        /// </summary>
        private static List<string> GetCustomFieldsForObject(ObjectInfoWeb2 objInfo, Dictionary<int, List<string>> fileColValues, Dictionary<int, List<string>> folderColValues, List<ColInfo> columnsToSend)
        {
            if (columnsToSend == null || !columnsToSend.Any())
            {
                return new List<string>();
            }

            // Get the pre-computed values for this object based on its type
            List<string> allColumnValues = null;
            if (objInfo.Type == ObjectType.Folder && folderColValues != null)
            {
                folderColValues.TryGetValue(objInfo.Id, out allColumnValues);
            }
            else if (objInfo.Type == ObjectType.File && fileColValues != null)
            {
                fileColValues.TryGetValue(objInfo.Id, out allColumnValues);
            }

            if (allColumnValues == null)
            {
                allColumnValues = new List<string>();
            }

            // Map the pre-computed values to the columns that should be displayed
            var columnValues = new List<string>();

            // Track the index in allColumnValues for PI variable columns
            int piVarIndex = 0;

            // Process each column in order
            foreach (var col in columnsToSend)
            {
                string value = "";

                if (col.ColType == 0) // PI Variable (PI_VARS)
                {
                    // PI variable values are guaranteed to be in the same order in colvaluespairs
                    // Just use the next value from allColumnValues
                    if (piVarIndex < allColumnValues.Count)
                    {
                        value = allColumnValues[piVarIndex];
                    }
                    // Incremented even when the list is short, so each later PI column keeps its
                    // own position.
                    piVarIndex++;
                }
                else // ColType > 0 (PREDEF_COL) - hardcoded column, get from objectinfoweb2 directly
                {
                    // Use VarID to determine which property to use, not column name
                    switch (col.VarID) //VariableID
                    {
                        case -8: // Checked out in (Local Folder)
                            value = objInfo.CheckedOutIn ?? "";
                            break;
                        case -10: // File Type
                            value = objInfo.FileType ?? "";
                            break;
                        case -12: // Category
                            value = objInfo.Category ?? "";
                            break;
                        default:
                            // Unhandled predefined variables (also Name, Checked Out By, Revision, Size are not PiVariables)
                            value = "";
                            break;
                    }
                }

                // Always add a value for this column (even if empty)
                columnValues.Add(value);
            }

            return columnValues;
        }
        #endregion
        #region COM.GetList

        /// <summary>
        /// Thread entry for the client path. It logs in as the principal, reads the folder rights
        /// for the filter path, then hands over to BuildResponse. Any failure before that sets
        /// Status -1 with a message, logs out if a login happened, and so releases GetComResponse.
        /// </summary>
        private static void BuildResponseTask(object objResponse)
        {
            PDM pdm = null;
            Models.FileListResponse response = objResponse as Models.FileListResponse;
            IVaultPrincipal principal = response.principal;
            Models.FileListFilter filter = response.filter;

            try
            {

                try
                {
                    // A failed login returns at once; pdm is still null, so there is nothing to
                    // log out.
                    pdm = PDM.Login(principal);
                }
                catch (Exception ex)
                {
                    response.Status = -1;
                    response.Error = ex.Message;
                    return;
                }

                // A DirectoryNotFoundException from this block gets a localized message instead of
                // its raw text.
                response.FolderRights = FileListModelHelper.GenerateFolderRights(pdm, filter.Path);
            }
            catch (DirectoryNotFoundException)
            {
                // Folder no longer exists in vault (was moved, deleted, or renamed)
                response.Status = -1;
                response.Error = LocalizationManager.GetLocalizedString("Errors.VaultFolderNotFound");
                pdm?.Logout();
                return;
            }
            catch (Exception ex)
            {
                response.Status = -1;
                response.Error = ex.Message;
                pdm?.Logout();
                return;
            }

            BuildResponse(principal, response, filter, pdm);
        }

        /// <summary>
        /// Fetches the results, sorts and pages them, and fills each page, setting response.Status
        /// to 1 once the first page is done. Search mode uses vault search results; browse mode
        /// uses the folder's contents. A sort key without a simple selector goes through extended
        /// info first, which loads column data for all results before sorting. Any exception sets
        /// Status -1 and logs out.
        /// </summary>
        private static void BuildResponse(IVaultPrincipal principal, Models.FileListResponse response, Models.FileListFilter filter, PDM pdm)
        {
            try
            {
                int folderId = pdm.Vault.GetFolderId(filter.Path);
                // dynamic lets PerformQuickSort infer T at run time from the actual selector and
                // result types: search results or browsed objects.
                dynamic results = null;
                dynamic quickSort = null;
                // Any non-null Search, even an empty string, takes the search path.
                if (filter.Search != null)
                {
                    quickSort = getQuickSort(filter.Sort);
                    results = FileListService.GetResults(pdm, filter);
                }
                else
                {
                    quickSort = getQuickSortObj5(filter, folderId);
                    var vaultInternal2 = pdm.Vault as IEdmVaultInternal2;
                    if(vaultInternal2 != null)
                    {
                        results = new List<IEdmObject5>();
                        object[] browsedObjects;
                        // BrowseFolder fills an out array; when that array comes back null the
                        // empty list stays, so the folder is listed as empty.
                        vaultInternal2.BrowseFolder(folderId, out browsedObjects);
                        if (browsedObjects != null)
                        {
                            results = browsedObjects.Cast<IEdmObject5>();
                        }
                    }
                }

                if (quickSort != null)
                {
                    PerformQuickSort(quickSort, pdm, response, results, filter, principal);
                }
                else
                {
                    // Loads extended info for every result in batches of
                    // CUSTOM_COLUMN_SORT_BATCH_SIZE, because the sort value is only known after
                    // that.
                    var updates = ExtendedInfoService.ExtendedInfoRequest(pdm, results, response, CUSTOM_COLUMN_SORT_BATCH_SIZE);
                    // The custom column is found by matching its SortKey to the filter's sort key
                    // among the response's visible columns.
                    IOrderedEnumerable<Models.FileExtendedInfo> sorted = isDaysInStateSort(filter.Sort)
                        ? DaysInStateSort(updates, filter.ASC)
                        : CustomColumnSort(updates, response.CustomColumnSet.ColumnSet.Find(visibleColumn => visibleColumn.SortKey == filter.Sort).ColumnIndex, filter.ASC);
                    CreateResultPages(response, sorted, PAGE_SIZE_FIRST, PAGE_SIZE);

                    if (response.Status == -1)
                    {
                        pdm.Logout();
                        return;
                    }
                    else if (response.Pages.Count() == 0)
                    {
                        response.Status = 1;
                        pdm.Logout();
                        return;
                    }

                    foreach (var page in response.Pages)
                    {
                        ExtendedInfoService.FillExtendedPage(pdm, page, response, COLUMN_BATCH_SIZE, filter);

                        // Grid-view thumbnails are produced on a background task, so page filling
                        // does not wait for them.
                        if (Settings.GridVisibility && filter.EnableGrid == "true")
                        {
                            Task.Run(() =>
                            {
                                GetThumbnailbitmap(page, pdm.Vault);
                            });
                        }

                        // An error on one page ends the whole fill; pages filled earlier stay
                        // filled.
                        if (page.Status == -1)
                        {
                            // An error
                            pdm.Logout();
                            return;
                        }

                        page.Status = 1;
                        // Set only after the first page is filled, which lets GetComResponse
                        // return while later pages are still being filled.
                        if (response.Status == 0)
                        {
                            response.Status = 1;
                        }
                    }
                }


                pdm.Logout();
            }
            catch (Exception ex)
            {
                response.Status = -1;
                response.Error = ex.Message;
                pdm.Logout();
            }
        }

        /// <summary>
        /// Sorts all results once, then pages them, in groups when the group-by key maps to a
        /// selector, and fills each page. The selector family depends on T, so search results and
        /// browsed objects each group by their own fields.
        /// </summary>
        private static void PerformQuickSort<T>(Func<T, object> quickSort, PDM pdm, Models.FileListResponse response, IEnumerable<T> results, Models.FileListFilter filter, IVaultPrincipal principal)
        {
            results = QuickSort(quickSort, results, filter.ASC);
            // Create groups
            Func<T, object> columnFieldMap;
            if (typeof(T) == typeof(IEdmSearchResult5))
            {
                // The double cast through object is needed because a Func over a concrete type
                // cannot convert straight to Func<T, object>; the type check above ensures the
                // cast holds.
                columnFieldMap = (Func<T, object>)(object)getFieldMap(filter.GroupBy);
            }
            else
            {
                columnFieldMap = (Func<T, object>)(object)getFieldMap_edmObj(filter.GroupBy, filter.Path, pdm.Vault.GetFolderId(filter.Path));
            }


            if (columnFieldMap != null)
            {
                var grouped = results.GroupBy(columnFieldMap);
                // An empty result list yields no groups and is reported here as Status -1.
                if (grouped.Count() == 0)
                {
                    // Got nothing = An error
                    response.Status = -1;
                    return;
                }
                CreateGroupedResultPages(response, grouped, quickSort, filter.ASC, PAGE_SIZE_FIRST, PAGE_SIZE);
            }
            else
            {
                CreateResultPages(response, results, PAGE_SIZE_FIRST, PAGE_SIZE);
            }

            if (response.Status == -1)
            {
                // An error
                return;
            }

            // Add thumbnail and custom column details
            foreach (var page in response.Pages)
            {
                // Fills the page in batches of COLUMN_BATCH_SIZE.
                ExtendedInfoService.FillPage(pdm, page, response, filter, COLUMN_BATCH_SIZE);

                // tmp thumbnail
                if (Settings.GridVisibility && filter.EnableGrid == "true")
                {
                    Task.Run(() =>
                    {
                        GetThumbnailbitmap(page, pdm.Vault);
                    });
                }
                
                if (page.Status == -1)
                {
                    // An error
                    return;
                }

                // As in BuildResponse, the first filled page releases the waiting GetComResponse.
                if (response.Status == 0)
                {
                    response.Status = 1;
                }
            }
        }

        /// <summary>
        /// Always adds a first page, empty if there are no results, then pages of PAGE_SIZE until
        /// nothing is left. Each page holds a deferred Take over the sorted list.
        /// </summary>
        private static void CreateResultPages<T>(Models.FileListResponse response, IEnumerable<T> quicksorted, int FIRST_PAGE_SIZE, int PAGE_SIZE)
        {
            // First page with 60 values
            response.Pages.Add(CreatePage(quicksorted.Take(FIRST_PAGE_SIZE)));

            // Now new pages with 240 values
            quicksorted = quicksorted.Skip(FIRST_PAGE_SIZE);

            while (quicksorted.Count() > 0)
            {
                response.Pages.Add(CreatePage(quicksorted.Take(PAGE_SIZE)));

                quicksorted = quicksorted.Skip(PAGE_SIZE);
            }
        }

        /// <summary>
        /// Follows the same grouping rule as CreateGroupedPagesFromObjectInfo: groups are appended
        /// whole, and a page closes once the running budget drops below zero or the last group is
        /// in. Each group is re-sorted with QuickSort, so object type comes first again inside a
        /// group.
        /// </summary>
        private static void CreateGroupedResultPages<T>(Models.FileListResponse response, IEnumerable<IGrouping<object, T>> groups, Func<T, object> quickSort, bool direction, int FIRST_PAGE_SIZE, int PAGE_SIZE)
        {
            int sizeLeft = FIRST_PAGE_SIZE;

            var paged = new List<T>();

            int groupsOnPage = 0;
            int groups_cnt = groups.Count();

            foreach (var group in groups)
            {
                var groupsorted = QuickSort(quickSort, group, direction);
                paged.AddRange(groupsorted);
                groupsOnPage = groupsOnPage + 1;
                groups_cnt--;

                sizeLeft = sizeLeft - group.Count();      

                // A budget of exactly zero leaves the page open, so the next group joins it.
                if (sizeLeft < 0 || groups_cnt == 0)
                {
                    // Take until sizeLeft
                    Models.FileListModelPage page = CreatePage(paged);
                    page.Groups = groupsOnPage;
                    groupsOnPage = 0;
                    response.Pages.Add(page);                    
                    paged = new List<T>();
                    sizeLeft = PAGE_SIZE;                    
                }
            }            
        }

        /// <summary>
        /// Wraps a slice as a new page with a fresh key and Status 0, meaning not yet filled, and
        /// registers it with ExtendedInfoService. T decides whether the slice goes into Results or
        /// ResultsObj5.
        /// </summary>
        private static Models.FileListModelPage CreatePage<T>(IEnumerable<T> paged)
        {
            Models.FileListModelPage page = new Models.FileListModelPage();
            page.Key = Guid.NewGuid().ToString();
            page.Status = 0;
            page.Count = paged.Count();
            if (typeof(T) == typeof(IEdmSearchResult5))
                page.Results = (IEnumerable<IEdmSearchResult5>)(object)paged;
            else
                page.ResultsObj5 = (IEnumerable<IEdmObject5>)(object)paged;

            ExtendedInfoService.AddCachedPage(page);

            return page;
        }

        private static void CreateResultPages(Models.FileListResponse response, IEnumerable<Models.FileExtendedInfo> sorted, int FIRST_PAGE_SIZE, int PAGE_SIZE)
        {
            // First page with 60 values
            response.Pages.Add(CreatePage(sorted.Take(FIRST_PAGE_SIZE)));

            // Now new pages with 240 values
            sorted = sorted.Skip(FIRST_PAGE_SIZE);

            while (sorted.Count() > 0)
            {
                response.Pages.Add(CreatePage(sorted.Take(PAGE_SIZE)));

                sorted = sorted.Skip(PAGE_SIZE);
            }
        }

        /// <summary>
        /// Works like the generic CreatePage, but stores extended info entries, already in sorted
        /// order, in Info.
        /// </summary>
        private static Models.FileListModelPage CreatePage(IEnumerable<Models.FileExtendedInfo> paged)
        {
            Models.FileListModelPage page = new Models.FileListModelPage();
            page.Key = Guid.NewGuid().ToString();
            page.Status = 0;
            page.Count = paged.Count();
            page.Info = paged;

            ExtendedInfoService.AddCachedPage(page);

            return page;
        }

        /// <summary>
        /// Writes PNG thumbnails for the page's files into a per-file folder under the
        /// application's cache path, skipping files that already have one. For example, application
        /// path "C:\site\", GlobalCachePath "cache" and hash "h" give "C:\site\cache\h\h.png".
        /// Thumbnails for all missing files are fetched in one call and saved in parallel.
        /// </summary>
        private static void GetThumbnailbitmap(Models.FileListModelPage page, IEdmVault8 vault)
        {
            //figure out the full path to the cache vault folder
            string cachefolderpath = HostingEnvironment.ApplicationPhysicalPath;
            string db = vault.Name;
            // strip any existing terminating slashes
            cachefolderpath = cachefolderpath.TrimEnd('\\');
            var pathList = new Dictionary<int, string>();
            List<IntDocIDVerThumb> thumbsList = new List<IntDocIDVerThumb>();
            foreach (var model in page?.Models)
            {
                try
                {
                    //create list of files needing a thumb
                    model.LocalModifiedDate = model.Modified;
                    var cachedFile = new File.FileCache.CachedFile(model, db);
                    // Folders, negative versions and IDs of 0 or less get no thumbnail.
                    if (model.Type != FileModelType.Folder && model.Version >= 0 && model.Id > 0)
                    {
                        // The leading backslash lets the result be appended directly to the
                        // trimmed application path.
                        string dir = Settings.GlobalCachePath.Insert(0, @"\");
                        dir = Path.Combine(dir, cachedFile.Hash);
                        string folderpath = cachefolderpath + dir;
                        string filepath = folderpath + @"\" + cachedFile.Hash + ".png";
                        if (!System.IO.File.Exists(filepath))
                        {
                            // Keyed by document ID. A second model with the same ID throws in Add,
                            // and the catch below skips that model.
                            pathList.Add(model.Id, filepath);
                            IntDocIDVerThumb currentThumb = new IntDocIDVerThumb();
                            currentThumb.mlDocID = model.Id; //file document ID
                            currentThumb.mlVersion = model.Version; //document version
                            thumbsList.Add(currentThumb);
                            DirectoryInfo di = new DirectoryInfo(folderpath);
                            if (!di.Exists)
                            {
                                // The folder is created up front so the parallel save has
                                // somewhere to write.
                                di.Create();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("An error occurred: " + ex.Message);
                }
            }
            if (thumbsList.Count > 0)
            {
                IntDocIDVerThumb[] vaultThumbs = thumbsList.ToArray();
                EdmFVClientInt client = new EdmFVClientInt();
                // The array comes back with a bitmap handle for each requested document, which is
                // matched back to its file path by document ID.
                client.GetThumbnailsInParallel(vault, ref vaultThumbs);
                try
                {
                    // Save all the thumbs from the thumbsList
                    Parallel.ForEach(vaultThumbs, thumb =>
                    {
                        if (pathList.TryGetValue(thumb.mlDocID, out string filepath))
                        {
                            // Checked again just before saving, so a file that appeared since the
                            // first check is left as it is.
                            if (!System.IO.File.Exists(filepath))
                            {
                                // The handle is wrapped as an IntPtr for Image.FromHbitmap, which
                                // creates a managed image that is disposed after saving.
                                IntPtr bmp = new IntPtr(thumb.mlThumbBitmapHandle);
                                using (Image thumbimage = Image.FromHbitmap(bmp))
                                {
                                    thumbimage.Save(Path.GetFullPath(filepath), System.Drawing.Imaging.ImageFormat.Png);
                                }
                            }
                        }
                    });
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("An error occurred: " + ex.Message);
                }
            }
        }
        #endregion
    }
}
