// Stand-in for the vault client API: the batch utilities for check-in (unlock), get, add, delete
// and clearing the local cache, and the store operations behind them and behind the single-file
// and folder members (add, check in, delete, reference-item trees).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EPDM.Interop.EPDMResultCode;

namespace EPDM.Interop.epdm.Server
{
    // EdmUtil_BatchUnlock (6). The tree holds the selected files with their references; the items
    // to check in (EdmRefItemType 2) are the tree's files, each once.
    internal class BatchUnlockObject : IEdmBatchUnlock, IEdmRefItemContainer
    {
        private readonly EdmVault5Class vault;
        private readonly List<EdmSelItem> selection = new List<EdmSelItem>();
        private List<RefItemObject> roots = new List<RefItemObject>();
        private string comment;

        public BatchUnlockObject(EdmVault5Class vault)
        {
            this.vault = vault;
        }

        public string Comment
        {
            set { comment = value; }
        }

        public void AddSelection(EdmVault5 poVault, ref EdmSelItem[] ppoSelection)
        {
            selection.AddRange(ppoSelection ?? new EdmSelItem[0]);
        }

        // The flags are not read: every tree holds the references and says what stops a check-in.
        public void CreateTree(int hParentWnd, int lEdmUnlockBuildTreeFlags, object poCallback)
        {
            int userId = vault.UserId;
            roots = vault.Read(d => selection
                .Where(s => s.mlDocID != 0)
                .GroupBy(s => s.mlDocID).Select(g => g.First())
                .Select(s => FileOps.Tree(vault, d, userId, s.mlDocID, s.mlProjID, 0, false, FileOps.CheckInResult))
                .ToList());
        }

        // Checks in the selected files and the referenced files checked out by the user on this
        // computer; the first blocking error of a selected file stops the whole batch.
        public void UnlockFiles(int hParentWnd, object poCallback)
        {
            RefItemObject blocked = roots.FirstOrDefault(r => (bool)r.Get(EdmRefItemProperty.EdmRefProp_IsApprovalWarning));
            if (blocked != null)
            {
                Errors.Throw((EdmResultErrorCodes_e)(int)blocked.Get(EdmRefItemProperty.EdmRefItemProperty_Result), (string)blocked.Get(EdmRefItemProperty.EdmRefItemProperty_ResultMessage));
            }
            int userId = vault.UserId;
            List<RefItemObject> items = FileOps.Flatten(roots);
            vault.Write(d =>
            {
                foreach (RefItemObject item in items)
                {
                    FileData file = d.FileById(item.FileId);
                    if (file != null && (roots.Contains(item) || FileOps.LockedHere(file, userId)))
                    {
                        FileOps.CheckIn(d, userId, file, comment);
                    }
                }
            });
        }

        // 1: the selected files (tree roots); 2: every file of the tree once; 3: items with an error.
        public void GetItems(EdmRefItemType eType, out object[] ppoItems)
        {
            ppoItems = FileOps.Items(roots, (int)eType);
        }
    }

    // EdmUtil_BatchGet (12): copies versions into the local view. A selected folder brings its
    // files and those of its sub-folders.
    internal class BatchGetObject : IEdmBatchGet, IEdmRefItemContainer
    {
        // Get-tree flag: references at their latest version rather than the referenced one.
        private const int GetLatestRefs = 128;

        private readonly EdmVault5Class vault;
        private readonly List<int[]> selection = new List<int[]>();   // file id, folder id, version
        private List<RefItemObject> roots = new List<RefItemObject>();

        public BatchGetObject(EdmVault5Class vault)
        {
            this.vault = vault;
        }

        public void AddSelection(EdmVault5 poVault, ref EdmSelItem[] ppoSelection)
        {
            foreach (EdmSelItem s in ppoSelection ?? new EdmSelItem[0])
            {
                if (s.mlDocID != 0)
                {
                    selection.Add(new[] { s.mlDocID, s.mlProjID, 0 });
                    continue;
                }
                int folderId = s.mlProjID;
                selection.AddRange(vault.Read(d => d.FoldersBelow(folderId)
                    .SelectMany(f => d.FilesIn(f.Id).Select(file => new[] { file.Id, f.Id, 0 })).ToList()));
            }
        }

        public void AddSelectionEx(EdmVault5 poVault, int lFileID, int lFolderID, object oVersionNo)
        {
            selection.Add(new[] { lFileID, lFolderID, oVersionNo == null ? 0 : Convert.ToInt32(oVersionNo) });
        }

        public void CreateTree(int hParentWnd, int lEdmGetCmdFlags)
        {
            int userId = vault.UserId;
            bool latestRefs = (lEdmGetCmdFlags & GetLatestRefs) != 0;
            roots = vault.Read(d => selection
                .GroupBy(s => s[0]).Select(g => g.First())
                .Select(s => FileOps.Tree(vault, d, userId, s[0], s[1], s[2], latestRefs, FileOps.GetResult))
                .ToList());
        }

        // Selected files are copied even over a checked-out copy (the product restores with it);
        // references checked out by the user are left as they are.
        public void GetFiles(int hParentWnd, object poCallback)
        {
            int userId = vault.UserId;
            List<RefItemObject> items = FileOps.Flatten(roots);
            vault.Write(d =>
            {
                foreach (RefItemObject item in items)
                {
                    FileData file = d.FileById(item.FileId);
                    int version = (int)item.Get(EdmRefItemProperty.EdmRefProp_Version);
                    if (file == null || (int)item.Get(EdmRefItemProperty.EdmRefItemProperty_Result) != 0 || file.GetVersion(version) == null
                        || (!roots.Contains(item) && file.LockedByUserId == userId))
                    {
                        continue;
                    }
                    d.CopyToLocal(file, version, item.FolderId);
                }
            });
        }

        public void GetItems(EdmRefItemType eType, out object[] ppoItems)
        {
            ppoItems = FileOps.Items(roots, (int)eType);
        }
    }

    // EdmUtil_BatchAdd (16). New files are checked out to the user until their first check-in,
    // which makes version 1.
    internal class BatchAddObject : IEdmBatchAdd2
    {
        // Commit flag: skip the files that cannot be added instead of failing the batch.
        private const int IgnoreErrors = 1;

        private readonly EdmVault5Class vault;
        private readonly List<Tuple<string, int, string>> queue = new List<Tuple<string, int, string>>();

        public BatchAddObject(EdmVault5Class vault)
        {
            this.vault = vault;
        }

        // Returns the position of the file in the batch.
        public int AddFileFromPath(string bsLocalFilePath, int lDestFolderID, int lParam, string bsNewName, int lEdmAddFlags)
        {
            queue.Add(Tuple.Create(bsLocalFilePath, lDestFolderID, bsNewName));
            return queue.Count;
        }

        // Returns the number of files added; ppoRetFiles lists them with their local paths.
        public int CommitAdd(int hParentWnd, ref EdmFileInfo[] ppoRetFiles, int lEdmBatchAddFlags, object poCallback)
        {
            int userId = vault.UserId;
            bool ignoreErrors = (lEdmBatchAddFlags & IgnoreErrors) != 0;
            List<EdmFileInfo> added = vault.Write(d =>
            {
                List<EdmFileInfo> done = new List<EdmFileInfo>();
                foreach (Tuple<string, int, string> q in queue)
                {
                    try
                    {
                        FileData file = FileOps.Add(d, userId, q.Item1, q.Item2, q.Item3);
                        done.Add(new EdmFileInfo { mlFileID = file.Id, mlFolderID = file.FolderId, mbsPath = d.FileLocalPath(file) });
                    }
                    catch (System.Runtime.InteropServices.COMException)
                    {
                        if (!ignoreErrors)
                        {
                            throw;
                        }
                    }
                }
                return done;
            });
            queue.Clear();
            ppoRetFiles = added.ToArray();
            return added.Count;
        }
    }

    // EdmUtil_BatchDelete (20): files first, then folders (with what is left in them).
    internal class BatchDeleteObject : IEdmBatchDelete
    {
        private readonly EdmVault5Class vault;
        private readonly List<EdmSelItem> files = new List<EdmSelItem>();
        private readonly List<string> folders = new List<string>();

        public BatchDeleteObject(EdmVault5Class vault)
        {
            this.vault = vault;
        }

        public void AddFileByID(int lFileID, int lFolderID)
        {
            files.Add(new EdmSelItem { mlDocID = lFileID, mlProjID = lFolderID });
        }

        public void AddFolder(string bsFolderPath)
        {
            folders.Add(bsFolderPath);
        }

        // Rights are checked as each item is deleted (FileOps.DeleteFile / DeleteFolder).
        public void ComputePermissions(bool bShowDlg, object poCallback)
        {
        }

        // Items already gone are skipped; the first error is thrown after the others are deleted.
        public void CommitDelete(int hParentWnd, object poCallback)
        {
            int userId = vault.UserId;
            System.Runtime.InteropServices.COMException first = null;
            vault.Write(d =>
            {
                foreach (EdmSelItem s in files)
                {
                    FileData file = d.FileById(s.mlDocID);
                    System.Runtime.InteropServices.COMException error = file == null ? null : Try(() => FileOps.DeleteFile(d, userId, file, s.mlProjID == 0 ? file.FolderId : s.mlProjID, true));
                    first = first ?? error;
                }
                foreach (FolderData folder in folders.Select(p => d.FolderByPath(p)).Where(f => f != null && f.ParentId != 0).ToList())
                {
                    System.Runtime.InteropServices.COMException error = d.FolderById(folder.Id) == null ? null : Try(() => FileOps.DeleteFolder(d, userId, folder, true));
                    first = first ?? error;
                }
            });
            files.Clear();
            folders.Clear();
            if (first != null)
            {
                throw first;
            }
        }

        private static System.Runtime.InteropServices.COMException Try(Action action)
        {
            try
            {
                action();
                return null;
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                return e;
            }
        }
    }

    // The store operations of add, check-in, delete and the reference-item trees; they run inside
    // a VaultStore transaction and signal errors as the vault does (COMException with its code).
    internal static class FileOps
    {
        // Folder rights the vault checks here.
        public const int RightCheckInOut = 0x2;
        public const int RightAddFile = 0x8;
        public const int RightDelete = 0x10;   // the store's delete right (the sample's Viewers lack it)
        public const int RightAddFolder = 0x1000000;

        // Reference-item type: a plain file (2, 5 and 6 are internal components, cut lists, toolbox parts).
        private const int ItemTypeFile = 1;

        // Internal item key: the file is shared into other folders (1001, the cut-list type, stays unset).
        private const int InternalPropShared = 1002;

        /// <summary>The computer whose local view this is (the web server).</summary>
        public static string ThisComputer
        {
            get { return Environment.MachineName; }
        }

        public static bool LockedHere(FileData file, int userId)
        {
            return file.LockedByUserId == userId && string.Equals(file.LockedOnMachine, ThisComputer, StringComparison.OrdinalIgnoreCase);
        }

        // ---- add and check in ----

        /// <summary>
        /// Adds a file from a path on disk to a folder: copies it into the local view and records
        /// it checked out to the user on this computer, in the start state of the vault's first workflow.
        /// </summary>
        public static FileData Add(VaultData d, int userId, string sourcePath, int folderId, string newName)
        {
            FolderData folder = d.FolderById(folderId);
            if (folder == null)
            {
                Throw(EdmResultErrorCodes_e.E_EDM_FOLDER_NOT_FOUND);
            }
            if (!d.HasFolderRight(userId, folderId, RightAddFile))
            {
                Throw(EdmResultErrorCodes_e.E_EDM_PERMISSION_DENIED);
            }
            if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath))
            {
                Throw(EdmResultErrorCodes_e.E_EDM_LOCAL_FILE_NOT_FOUND);
            }
            string name = string.IsNullOrEmpty(newName) ? LastPart(sourcePath) : newName;
            CheckName(d, folderId, name);
            WorkflowData workflow = d.Workflows.FirstOrDefault();
            FileData file = new FileData
            {
                Id = d.NewId(),
                FolderId = folderId,
                Name = name,
                WorkflowId = workflow == null ? 0 : workflow.Id,
                StateId = workflow == null ? 0 : workflow.InitialStateId,
                StateDate = DateTime.UtcNow
            };
            string local = d.FileLocalPath(file);
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            if (!string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(local), StringComparison.Ordinal))
            {
                File.Copy(sourcePath, local, true);
            }
            d.Files.Add(file);
            Lock(file, userId, folderId, local);
            return file;
        }

        /// <summary>
        /// Checks a file in from its checked-out local copy: a new version when the copy differs
        /// from the latest version, its values were edited (or the file has none yet), else only
        /// the lock is released.
        /// </summary>
        public static void CheckIn(VaultData d, int userId, FileData file, string comment)
        {
            string local = d.FileLocalPath(file, LockFolder(file));
            if (!File.Exists(local))
            {
                Throw(EdmResultErrorCodes_e.E_EDM_LOCAL_FILE_NOT_FOUND);
            }
            byte[] bytes = File.ReadAllBytes(local);
            VersionData latest = file.GetVersion(0);
            if (latest == null || file.PendingVariables != null && !VaultData.SameVars(file.PendingVariables, latest.Variables) || !bytes.SequenceEqual(d.ReadContent(file, 0)))
            {
                VersionData version = new VersionData
                {
                    No = file.LatestVersionNo + 1,
                    Date = DateTime.UtcNow,
                    UserId = userId,
                    Comment = comment,
                    StateId = file.StateId
                };
                if (latest != null)
                {
                    // The new version carries on the configurations, values and references.
                    version.Configurations = new List<string>(latest.Configurations);
                    version.ActiveConfiguration = latest.ActiveConfiguration;
                    version.References = latest.References.Select(r => new ReferenceData { FileId = r.FileId, Version = r.Version, Configuration = r.Configuration, ParentConfiguration = r.ParentConfiguration, Quantity = r.Quantity }).ToList();
                }
                version.Variables = file.PendingVariables ?? VaultData.CopyVars(latest);
                d.WriteContent(file, version, bytes);
                file.Versions.Add(version);
                d.AddHistory(file, latest == null ? "Added" : "CheckedIn", userId, comment);
                File.SetLastWriteTimeUtc(local, version.Date);
            }
            file.LocalVersion = file.LatestVersionNo;
            Unlock(file);
        }

        /// <summary>Records the check-out of a file to the user on this computer.</summary>
        public static void Lock(FileData file, int userId, int folderId, string localPath)
        {
            file.LockedByUserId = userId;
            file.LockedOnMachine = ThisComputer;
            file.LockedInFolderId = folderId == 0 ? file.FolderId : folderId;
            file.LockPath = localPath;
            file.LockDate = DateTime.UtcNow;
        }

        /// <summary>The folder whose local copy a checked-out file is checked in from.</summary>
        public static int LockFolder(FileData file)
        {
            return file.LockedInFolderId == 0 ? file.FolderId : file.LockedInFolderId;
        }

        public static void Unlock(FileData file)
        {
            file.LockedByUserId = 0;
            file.LockedOnMachine = null;
            file.LockedInFolderId = 0;
            file.LockPath = null;
            file.LockDate = DateTime.MinValue;
            file.PendingVariables = null;
        }

        // ---- folders ----

        /// <summary>Makes the folders of a '\'- or '/'-separated path below a folder (existing ones are kept); returns the last.</summary>
        public static FolderData CreateFolderPath(VaultData d, int userId, int parentId, string path)
        {
            FolderData folder = d.FolderById(parentId);
            string[] parts = VaultData.Norm(path).Split('/');
            if (parts.Any(p => p.Trim().Length == 0 || p == "." || p == ".." || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || p.IndexOfAny(new[] { ':', '*', '?', '"', '<', '>', '|' }) >= 0))
            {
                Throw(EdmResultErrorCodes_e.E_EDM_INVALID_NAME);
            }
            foreach (string part in parts)
            {
                FolderData existing = d.SubFolder(folder.Id, part);
                if (existing == null)
                {
                    if (!d.HasFolderRight(userId, folder.Id, RightAddFolder))
                    {
                        Throw(EdmResultErrorCodes_e.E_EDM_PERMISSION_DENIED);
                    }
                    if (d.FileInFolder(folder.Id, part) != null)
                    {
                        Throw(EdmResultErrorCodes_e.E_EDM_NAME_ALREADY_EXISTS);
                    }
                }
                folder = d.EnsureFolder(folder.Id, part);
            }
            return folder;
        }

        // ---- delete ----

        /// <summary>
        /// Deletes a file from a folder: a file shared into the folder loses only that share; else
        /// the file goes with its versions, BOMs and history. Files checked out by another user, or
        /// referenced by other files, stay.
        /// </summary>
        public static void DeleteFile(VaultData d, int userId, FileData file, int folderId, bool deleteLocalCopy, bool checkRight = true)
        {
            if (!file.IsIn(folderId))
            {
                Throw(EdmResultErrorCodes_e.E_EDM_FILE_NOT_FOUND);
            }
            if (checkRight)
            {
                CheckDeleteRight(d, userId, folderId);
            }
            DeleteFiles(d, userId, new List<FileData> { file }, folderId, deleteLocalCopy);
        }

        /// <summary>Deletes a folder with its sub-folders and files (all or nothing).</summary>
        public static void DeleteFolder(VaultData d, int userId, FolderData folder, bool deleteLocalCopy)
        {
            CheckDeleteRight(d, userId, folder.Id);   // sub-folders hold at least the rights of this one
            List<FolderData> tree = d.FoldersBelow(folder.Id);
            List<int> ids = tree.Select(f => f.Id).ToList();
            DeleteFiles(d, userId, d.Files.Where(f => ids.Contains(f.FolderId)).ToList(), 0, deleteLocalCopy);
            // Files shared into the tree from outside only lose their shares.
            foreach (FileData shared in d.Files.Where(f => !ids.Contains(f.FolderId)))
            {
                shared.SharedFolderIds.RemoveAll(ids.Contains);
            }
            string local = d.FolderLocalPath(folder.Id);
            d.Folders.RemoveAll(f => ids.Contains(f.Id));
            if (deleteLocalCopy && Directory.Exists(local))
            {
                Directory.Delete(local, true);
            }
        }

        // folderId 0: the files' own folders.
        private static void DeleteFiles(VaultData d, int userId, List<FileData> files, int folderId, bool deleteLocalCopy)
        {
            List<FileData> gone = files.Where(f => folderId == 0 || f.FolderId == folderId || !f.SharedFolderIds.Contains(folderId)).ToList();
            foreach (FileData shared in files.Except(gone))
            {
                if (deleteLocalCopy)
                {
                    DeleteLocal(d.FileLocalPath(shared, folderId));
                }
                shared.SharedFolderIds.Remove(folderId);
            }
            CheckDeletable(d, userId, gone);
            foreach (FileData file in gone)
            {
                if (deleteLocalCopy)
                {
                    foreach (int id in new[] { file.FolderId }.Concat(file.SharedFolderIds))
                    {
                        DeleteLocal(d.FileLocalPath(file, id));
                    }
                }
                foreach (VersionData v in file.Versions.Where(v => v.ContentFile != null))
                {
                    DeleteLocal(d.ContentFilePath(v));
                }
                d.Files.Remove(file);
                d.Boms.RemoveAll(b => b.FileId == file.Id);
                d.History.RemoveAll(h => h.FileId == file.Id);
            }
        }

        private static void CheckDeleteRight(VaultData d, int userId, int folderId)
        {
            if (!d.HasFolderRight(userId, folderId, RightDelete))
            {
                Throw(EdmResultErrorCodes_e.E_EDM_PERMISSION_DENIED);
            }
        }

        private static void CheckDeletable(VaultData d, int userId, List<FileData> files)
        {
            List<int> ids = files.Select(f => f.Id).ToList();
            if (files.Any(f => f.IsLocked && f.LockedByUserId != userId))
            {
                Throw(EdmResultErrorCodes_e.E_EDM_LOCKED_BY_ANOTHER_USER);
            }
            if (d.Files.Any(f => !ids.Contains(f.Id) && f.Versions.Any(v => v.References.Any(r => ids.Contains(r.FileId)))))
            {
                Throw(EdmResultErrorCodes_e.E_EDM_FILE_IS_REFERENCED);
            }
        }

        public static void DeleteLocal(string path)
        {
            if (File.Exists(path))
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
        }

        // ---- reference-item trees ----

        /// <summary>
        /// The reference-item tree of a file at a version (0 = latest): its referenced files as
        /// children (at the referenced version, or the latest), and as drawings the drawings whose
        /// latest version references it. result gives each file's result code (0 = fine); a file
        /// met again below itself is marked as a circular reference and not descended.
        /// </summary>
        public static RefItemObject Tree(EdmVault5Class vault, VaultData d, int userId, int fileId, int folderId, int version, bool latestRefs,
            Func<VaultData, int, FileData, int, int, bool, EdmResultErrorCodes_e> result)
        {
            return Node(vault, d, userId, fileId, folderId, version, latestRefs, result, new List<int>(), true);
        }

        private static RefItemObject Node(EdmVault5Class vault, VaultData d, int userId, int fileId, int folderId, int version, bool latestRefs,
            Func<VaultData, int, FileData, int, int, bool, EdmResultErrorCodes_e> result, List<int> path, bool selected)
        {
            FileData file = d.FileById(fileId);
            if (file != null && folderId == 0)
            {
                folderId = file.FolderId;
            }
            RefItemObject item = new RefItemObject(vault, fileId, folderId);
            EdmResultErrorCodes_e code = path.Contains(fileId) ? EdmResultErrorCodes_e.E_EDM_CIRCULAR_XREF : result(d, userId, file, folderId, version, selected);
            // Another user's check-out does not block a user with the right to check in for others.
            bool forOthers = code == EdmResultErrorCodes_e.E_EDM_FILE_NOT_LOCKED_BY_YOU && file.IsLocked
                && d.HasSysPerm(userId, (int)(EdmSysPerm2.edmSysPerm_UnlockOthers | EdmSysPerm2.edmSysPerm_TakeOthersCheckout));
            Describe(vault, d, userId, item, file, folderId, version, code, selected && code != 0 && code != EdmResultErrorCodes_e.E_EDM_CIRCULAR_XREF && !forOthers);
            if (file == null || code == EdmResultErrorCodes_e.E_EDM_CIRCULAR_XREF)
            {
                return item;
            }
            VersionData v = file.GetVersion(version);
            path.Add(fileId);
            // One child per referenced file, whichever configurations use it.
            foreach (ReferenceData r in v == null ? new List<ReferenceData>() : v.References.GroupBy(r => r.FileId).Select(g => g.First()))
            {
                item.Children.Add(Node(vault, d, userId, r.FileId, 0, latestRefs ? 0 : r.Version, latestRefs, result, path, false));
            }
            path.Remove(fileId);
            foreach (FileData drawing in d.DrawingsOf(new[] { fileId }).Where(f => f.Id != fileId))
            {
                RefItemObject drawingItem = new RefItemObject(vault, drawing.Id, drawing.FolderId);
                Describe(vault, d, userId, drawingItem, drawing, drawing.FolderId, 0, 0, false);
                item.Drawings.Add(drawingItem);
            }
            return item;
        }

        // The properties the product reads from an item (numbers as PDMFileUploader names them).
        private static void Describe(EdmVault5Class vault, VaultData d, int userId, RefItemObject item, FileData file, int folderId, int version, EdmResultErrorCodes_e code, bool blocking)
        {
            VersionData v = file == null ? null : file.GetVersion(version);
            UserData lockedBy = file == null || !file.IsLocked ? null : d.FindUser(file.LockedByUserId);
            StateData state = file == null ? null : d.StateById(file.StateId);
            string local = file == null ? null : d.FileLocalPath(file, folderId);
            item.Set(EdmRefItemProperty.EdmRefProp_ID, char.ConvertFromUtf32(item.FileId))   // read back as the UTF-32 code of its text
                .Set(EdmRefItemProperty.EdmRefProp_Filename, file == null ? "" : file.Name)
                .Set(EdmRefItemProperty.EdmRefProp_LockedOnComputer, lockedBy == null ? "" : file.LockedOnMachine ?? "")
                .Set(EdmRefItemProperty.EdmRefProp_LockedBy, lockedBy == null ? "" : lockedBy.Name)
                .Set(EdmRefItemProperty.EdmRefProp_Path, d.FolderById(folderId) == null ? "" : d.FolderLocalPath(folderId).Replace('/', '\\'))   // the product splits it on backslashes
                .Set(EdmRefItemProperty.EdmRefProp_LocalVersion, file != null && d.LocalCopyPath(file, folderId) != null ? file.LocalVersion : 0)
                .Set(EdmRefItemProperty.EdmRefProp_LatestVersion, file == null ? 0 : file.LatestVersionNo)
                .Set(EdmRefItemProperty.EdmRefProp_Version, v == null ? version : v.No)
                .Set(EdmRefItemProperty.EdmRefProp_State, state == null ? "" : state.Name)
                .Set(EdmRefItemProperty.EdmRefItemProperty_Result, (int)code)
                .Set(EdmRefItemProperty.EdmRefItemProperty_ResultMessage, code == 0 ? "" : vault.GetErrorMessage((int)code))
                .Set(EdmRefItemProperty.EdmRefProp_IsApprovalWarning, blocking)
                .Set(EdmRefItemProperty.EdmRefProp_ItemType, ItemTypeFile)
                .Set(EdmRefItemProperty.EdmRefProp_SizeInBytes, v == null ? (file != null && File.Exists(local) ? new FileInfo(local).Length : 0L) : v.Size)
                .Set(EdmRefItemProperty.EdmRefProp_CanGetLatest, file != null && d.HasFolderRight(userId, folderId, (int)EdmRightFlags.EdmRight_See))
                .SetInternal(InternalPropShared, file != null && file.SharedFolderIds.Count > 0 ? 1 : 0);
        }

        /// <summary>Why a file cannot be checked in (0 when it can); only selected files need to be.</summary>
        public static EdmResultErrorCodes_e CheckInResult(VaultData d, int userId, FileData file, int folderId, int version, bool selected)
        {
            if (file == null)
            {
                return EdmResultErrorCodes_e.E_EDM_FILE_NOT_FOUND;
            }
            if (!selected)
            {
                return 0;
            }
            if (file.LockedByUserId != userId)
            {
                return EdmResultErrorCodes_e.E_EDM_FILE_NOT_LOCKED_BY_YOU;
            }
            if (!LockedHere(file, userId))
            {
                return EdmResultErrorCodes_e.E_EDM_LOCKED_ON_OTHER_COMPUTER;
            }
            if (!d.HasFolderRight(userId, LockFolder(file), RightCheckInOut))
            {
                return EdmResultErrorCodes_e.E_EDM_PERMISSION_DENIED;
            }
            return File.Exists(d.FileLocalPath(file, LockFolder(file))) ? 0 : EdmResultErrorCodes_e.E_EDM_LOCAL_FILE_NOT_FOUND;
        }

        /// <summary>Why a file's version cannot be got (0 when it can).</summary>
        public static EdmResultErrorCodes_e GetResult(VaultData d, int userId, FileData file, int folderId, int version, bool selected)
        {
            if (file == null)
            {
                return EdmResultErrorCodes_e.E_EDM_FILE_NOT_FOUND;
            }
            return file.GetVersion(version) == null ? EdmResultErrorCodes_e.E_EDM_INVALID_REVISION_NUMBER : 0;
        }

        /// <summary>Every item of the trees (roots first, then references; not drawings), each file once.</summary>
        public static List<RefItemObject> Flatten(List<RefItemObject> roots)
        {
            List<RefItemObject> all = new List<RefItemObject>();
            Queue<RefItemObject> todo = new Queue<RefItemObject>(roots);
            while (todo.Count > 0)
            {
                RefItemObject item = todo.Dequeue();
                if (all.Exists(i => i.FileId == item.FileId))
                {
                    continue;
                }
                all.Add(item);
                foreach (RefItemObject child in item.Children)
                {
                    todo.Enqueue(child);
                }
            }
            return all;
        }

        // GetItems: 1 the roots, 2 every file once, 3 the items with a result other than 0.
        public static object[] Items(List<RefItemObject> roots, int type)
        {
            IEnumerable<RefItemObject> items = type == 1 ? roots : Flatten(roots);
            if (type == 3)
            {
                items = items.Where(i => (int)i.Get(EdmRefItemProperty.EdmRefItemProperty_Result) != 0);
            }
            return items.Cast<object>().ToArray();
        }

        // ---- helpers ----

        // A new file or folder name must be free in the folder.
        private static void CheckName(VaultData d, int folderId, string name)
        {
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOf('\\') >= 0)
            {
                Throw(EdmResultErrorCodes_e.E_EDM_INVALID_NAME);
            }
            if (d.FileInFolder(folderId, name) != null || d.SubFolder(folderId, name) != null)
            {
                Throw(EdmResultErrorCodes_e.E_EDM_NAME_ALREADY_EXISTS);
            }
        }

        /// <summary>A file by id; E_EDM_FILE_NOT_FOUND when it is gone.</summary>
        public static FileData Find(VaultData d, int fileId)
        {
            FileData file = d.FileById(fileId);
            if (file == null)
            {
                Throw(EdmResultErrorCodes_e.E_EDM_FILE_NOT_FOUND);
            }
            return file;
        }

        /// <summary>Throws the vault's error with its text (the product shows the message).</summary>
        public static void Throw(EdmResultErrorCodes_e code)
        {
            Errors.Throw(code, Errors.Text((int)code));
        }

        // The last part of a path with '\' or '/' separators.
        public static string LastPart(string path)
        {
            return VaultData.Norm(path).Split('/').Last();
        }
    }
}
