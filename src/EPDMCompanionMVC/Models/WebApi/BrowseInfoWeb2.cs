/*
 * Data shapes returned by the web API for browsing. BrowseInfoWeb2 starts with non-null, empty
 * column info and an empty object list, so callers can fill them directly. FolderPermissionWeb2
 * turns one user's raw permission mask for a folder into named flags, then into a map from name to
 * flag.
 */
using System.Collections.Generic;

namespace EPDMCompanionMVC.Models.WebApi
{
    public class BrowseInfoWeb2
    {
        public BrowseInfoWeb2()
        {
            CustomColInfo = new CustomColInfo();
            ObjectInfos = new List<ObjectInfoWeb2>();
        }
        public CustomColInfo CustomColInfo { get; set; }
        public List<ObjectInfoWeb2> ObjectInfos { get; set; }
    }

    public class FolderPermissionWeb2
    {
        /// <summary>
        /// Sets the values the properties would have by default anyway: zero ids and mask, and
        /// every flag false.
        /// </summary>
        public FolderPermissionWeb2()
        {
            FolderId = 0;
            UserId = 0;
            RawPermissions = 0;
            CanRead = false;
            CanAdd = false;
            CanDelete = false;
            CanCheckOut = false;
            CanAddFolder = false;
            CanDeleteFolder = false;
            CanChangeCard = false;
            CanSeePrivateState = false;
            CanSeePrivateStateContents = false;
        }

        public int FolderId { get; set; }
        public int UserId { get; set; }
        public long RawPermissions { get; set; }
        public bool CanRead { get; set; }
        public bool CanAdd { get; set; }
        public bool CanDelete { get; set; }
        public bool CanCheckOut { get; set; }
        public bool CanAddFolder { get; set; }
        public bool CanDeleteFolder { get; set; }
        public bool CanChangeCard { get; set; }
        public bool CanSeePrivateState { get; set; }
        public bool CanSeePrivateStateContents { get; set; }

        /// <summary>
        /// Each flag tests one bit of the mask, e.g. permissions 9 (1 + 8) sets CanRead and CanAdd
        /// and leaves the rest false. Bits not tested here survive only in RawPermissions.
        /// </summary>
        public static FolderPermissionWeb2 FromRawPermissions(int folderId, int userId, long permissions)
        {
            return new FolderPermissionWeb2
            {
                FolderId = folderId,
                UserId = userId,
                RawPermissions = permissions,
                CanRead = (permissions & 1L) != 0,
                CanAdd = (permissions & 8L) != 0,
                CanDelete = (permissions & 4L) != 0,
                CanCheckOut = (permissions & 2L) != 0,
                CanAddFolder = (permissions & 16777216L) != 0,
                CanDeleteFolder = (permissions & 64L) != 0,
                CanChangeCard = (permissions & 65536L) != 0,
                CanSeePrivateState = (permissions & 4194304L) != 0,
                CanSeePrivateStateContents = (permissions & 536870912L) != 0
            };
        }

        /// <summary>
        /// Exports only the nine flags, under short camel-case keys; FolderId, UserId and
        /// RawPermissions are left out.
        /// </summary>
        public Dictionary<string, bool> ToDictionary()
        {
            return new Dictionary<string, bool>
            {
                { "read", CanRead },
                { "addFile", CanAdd },
                { "deleteFile", CanDelete },
                { "checkOut", CanCheckOut },
                { "addFolder", CanAddFolder },
                { "deleteFolder", CanDeleteFolder },
                { "changeCard", CanChangeCard },
                { "privateState", CanSeePrivateState },
                { "privateStateContents", CanSeePrivateStateContents }
            };
        }
    }
}
