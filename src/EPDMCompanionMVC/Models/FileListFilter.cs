/*
 * Carries list query options such as path, search text, sort, paging, grouping and lock filters.
 * GetSearchType turns the Type string into a SearchType scope.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace EPDMCompanionMVC.Models
{
    public class FileListFilter
    {

        public enum SearchType
        {
            CurrentFolder,
            CurrentFolderAndSubfolders,
            AllFolders
        }

        /// <summary>
        /// Matching is case-sensitive. "global" gives AllFolders and "subfolders" gives
        /// CurrentFolderAndSubfolders. "folder", a null Type and any other string give
        /// CurrentFolder.
        /// </summary>
        public SearchType GetSearchType()
        {
            SearchType mode = SearchType.CurrentFolder;
            switch (Type)
            {
                case "folder":
                    mode = SearchType.CurrentFolder;
                    break;
                case "global":
                    mode = SearchType.AllFolders;
                    break;
                case "subfolders":
                    mode = SearchType.CurrentFolderAndSubfolders;
                    break;
            }
            return mode;
        }

        public bool ASC { get; set; }
        public bool Recursive { get; set; }

        public string Path { get; set; }
        public string EnableGrid { get; set; }

        public string GroupBy { get; set; }

        /// <summary>
        /// Both lock filters start as true, so they stay true unless binding or a caller sets them
        /// otherwise.
        /// </summary>
        public bool Locked { get; set; } = true;
        public bool Unlocked { get; set; } = true;
        public string Relationship { get; set; }

        public string Search { get; set; }
        public string Config { get; set; }
        public int State { get; set; }

        public string Sort { get; set; }

        public int Index { get; set; }

        public int Size { get; set; }

        public string Type { get; set; }
    }
}
