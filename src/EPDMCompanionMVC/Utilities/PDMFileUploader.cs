/*
 * Uploads files that a client staged in a local folder into a vault, and previews such uploads
 * before they run. ConfirmUploadFiles and ConfirmUploadFolder come first. The former decides, per
 * upload, whether the file will be added or checked in. The latter adds the files for real, builds
 * a reference tree of FileListModel objects with statuses and counts, and then deletes what it
 * added. Upload and UploadFolder do the real work: each queues missing files on one batch add,
 * copies uploaded content over existing checked-out files and selects them, then calls AddFiles
 * and CheckInFiles in that order so every file is checked in as one batch. CheckInFiles restores
 * or deletes files when the check-in fails, and staged copies are deleted at the end. Tree
 * building recurses through CreateEdmRefItemToModel and GetChildRefItems, with InData carrying the
 * inputs and OutData collecting warning flags and per-extension counts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Text.RegularExpressions;
using System.Text;
using System.Transactions;

using EPDM.Interop.epdm;                // API PDMWorks Workgroup.
using EPDM.Interop.EdmInternal;            // Internal.
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Extensions;
using EPDMCompanionMVC.Utilities.Callback;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using EdmResultErrorCodes_e = EPDM.Interop.EPDMResultCode.EdmResultErrorCodes_e;

namespace EPDMCompanionMVC.Utilities
{
    /// <summary>
    /// The session field is read only by the instance helpers CheckInFile and AddFile; the upload,
    /// confirmation and tree-building entry points are static and receive the session as a
    /// parameter instead.
    /// </summary>
    public class PDMFileUploader
    {
        /// <summary>
        /// Set once by the constructor and never replaced; CheckInFile and AddFile use its vault to
        /// look up and fetch file objects.
        /// </summary>
        private PDM pdm;
        // https://support.solidworks.com/knowledgebase/s/article/What-file-types-are-supported-in-Electronic-Vaulting
        // https://learn.microsoft.com/fr-fr/previous-versions/bb205351(v=office.12)?redirectedfrom=MSDN#definition-of-the-new-file-extensions
        string[] dangerousFileExtensions = { ".xls", ".ppt", ".doc" };

        // Rights checked on vault folders:
        private const int RightCheckInOut = 2;
        /// <summary>
        /// Passed to HasRightsEx in ConfirmUploadFiles, where the right is checked on the target
        /// folder before an upload is classified as a new file to add.
        /// </summary>
        private const int RightAddFile = 8;
        /// <summary>
        /// Checked on the upload folder in ConfirmUploadFolder; the result feeds the
        /// top-level-folder decision and the canCreateTopLevelFolder flag returned to the caller.
        /// </summary>
        private const int RightCreateFolder = 16777216;

        // Vault utilities:
        private const EdmUtility UtilityBatchUnlock = EdmUtility.EdmUtil_BatchUnlock;
        private const EdmUtility UtilityBatchGet = EdmUtility.EdmUtil_BatchGet;
        /// <summary>
        /// Created fresh in Upload, UploadFolder and ConfirmUploadFolder; files queued on it with
        /// AddFileFromPath reach the vault only when AddFiles commits the batch.
        /// </summary>
        private const EdmUtility UtilityBatchAdd = (EdmUtility)16;
        /// <summary>
        /// Used only by ClearLocalCache, which queues paths on this utility and clears them in one
        /// commit.
        /// </summary>
        private const EdmUtility UtilityClearLocalCache = (EdmUtility)19;
        /// <summary>
        /// Used at the end of ConfirmUploadFolder to remove the files and folders that the preview
        /// created.
        /// </summary>
        private const EdmUtility UtilityBatchDelete = (EdmUtility)20;

        // Operation flags:
        private const int AddCommitIgnoreErrors = 1;
        /// <summary>
        /// Passed to UnlockFile by the single-file helpers CheckInFile and AddFile, in contrast
        /// with the batch flags below.
        /// </summary>
        private const int UnlockFlagsSingleFile = 40;
        /// <summary>
        /// CreateTree flags that CheckInFiles uses on newer vaults; older vaults take a different
        /// path there with a flag value of 1.
        /// </summary>
        private const int UnlockFlagsCheckIn = 5377;
        /// <summary>
        /// CreateTree flags for the preview in ConfirmUploadFolder, which builds the tree and reads
        /// its items but never calls UnlockFiles.
        /// </summary>
        private const int UnlockFlagsConfirm = 5889;
        /// <summary>
        /// CreateTree flags for the batch get in RestoreFiles, which fetches the recorded versions
        /// after a failed check-in.
        /// </summary>
        private const int GetFlagsRestore = 769;

        // Reference item properties:
        private const EdmRefItemProperty RefPropId = (EdmRefItemProperty)0;
        /// <summary>
        /// Each of these constants selects a value read through IEdmRefItem.GetProperty; the value
        /// comes back as object and is unboxed, converted or turned into text by the caller.
        /// </summary>
        private const EdmRefItemProperty RefPropName = EdmRefItemProperty.EdmRefProp_Filename;
        private const EdmRefItemProperty RefPropLockedOnComputer = (EdmRefItemProperty)4;
        private const EdmRefItemProperty RefPropCheckedOutBy = (EdmRefItemProperty)5;
        private const EdmRefItemProperty RefPropPath = (EdmRefItemProperty)7;
        private const EdmRefItemProperty RefPropLocalVersion = (EdmRefItemProperty)8;
        private const EdmRefItemProperty RefPropLatestVersion = (EdmRefItemProperty)9;
        private const EdmRefItemProperty RefPropVersion = (EdmRefItemProperty)11;
        private const EdmRefItemProperty RefPropState = (EdmRefItemProperty)13;
        private const EdmRefItemProperty RefPropResult = EdmRefItemProperty.EdmRefItemProperty_Result;
        private const EdmRefItemProperty RefPropResultMessage = EdmRefItemProperty.EdmRefItemProperty_ResultMessage;
        /// <summary>
        /// Read as a bool; when true, the item's problem blocks the check-in. CheckInFiles counts
        /// such items as failures, and GetAndSetModelStatusType gives them a BlockingWarning
        /// status.
        /// </summary>
        private const EdmRefItemProperty RefPropBlockingError = EdmRefItemProperty.EdmRefProp_IsApprovalWarning;
        private const EdmRefItemProperty RefPropItemType = (EdmRefItemProperty)32;
        private const EdmRefItemProperty RefPropSizeInBytes = (EdmRefItemProperty)33;
        private const EdmRefItemProperty RefPropCanGetLatest = (EdmRefItemProperty)35;

        // Reference kinds:
        private const EdmRefType RefTypeFiles = EdmRefType.EdmRef_File;
        /// <summary>
        /// Passed to GetRefs to list the drawings of an item; these are added to the tree as
        /// SubParent models beside or under the item.
        /// </summary>
        private const EdmRefType RefTypeDrawings = (EdmRefType)2;
        /// <summary>
        /// Item kind read from the preview tree in ConfirmUploadFolder; each returned item becomes
        /// one root model.
        /// </summary>
        private const EdmRefItemType RefItemsForTree = EdmRefItemType.EdmRefItemType_File;
        /// <summary>
        /// Item kind read after building the check-in tree in CheckInFiles and
        /// ResolveCheckinErrors, where each item's result is checked.
        /// </summary>
        private const EdmRefItemType RefItemsForCheckIn = EdmRefItemType.EdmRefItem_Refs;

        /// <summary>
        /// Checked on the current user; with this permission, a file checked out by another user
        /// does not count as a check-in failure, and models record that the user may check in for
        /// others.
        /// </summary>
        private const EdmSysPerm SysPermUndoOrCheckInForOthers = (EdmSysPerm)1028;

        // Item types reported by reference items:
        private const int ItemTypeInternalComponent = 2;
        /// <summary>
        /// GetModelType maps these item-type values to model types; any other value gives a plain
        /// File model.
        /// </summary>
        private const int ItemTypeCutList = 5;
        private const int ItemTypeToolbox = 6;

        // Internal reference item properties:
        private const int InternalPropCutListType = 1001;
        /// <summary>
        /// Read through the internal reference-item interface in CreateEdmRefItemToModel:
        /// InternalPropCutListType for cut-list items and this one for every other type.
        /// </summary>
        private const int InternalPropIsShared = 1002;
        /// <summary>
        /// Cut-list type values that CreateEdmRefItemToModel maps to SolidBody and Sheetmetal; any
        /// other value, including a missing one, falls back to Weldment.
        /// </summary>
        private const int CutListSolidBody = 6;
        private const int CutListSheetmetal = 7;

        /// <summary>
        /// Identifies a file to roll back after a failed check-in: the file ID, its parent folder
        /// ID and the version to get back. CheckInFiles fills it from the selection list and from
        /// the version recorded on the upload, and RestoreFiles consumes it.
        /// </summary>
        private class RestoreFile
        {
            public RestoreFile()
            {
                CurrentVersion = 0;
                ParentID = 0;
                FileID = 0;
            }

            public int CurrentVersion { get; set; }//in
            public int FileID { get; set; }//in
            public int ParentID { get; set; }//in
        }

        /// <summary>
        /// Input shared by the tree-building methods. It holds which operation runs, the filter
        /// options used for downloads, and the lists that ConfirmUploadFolder fills before the tree
        /// is built: files already in the vault, files just added, names and sizes being uploaded,
        /// and folders created for the preview.
        /// </summary>
        public class InData
        {
            public enum OperationType
            {
                Upload = 0,
                Download = 1,
            }

            private OperationType operation;
            private bool incSimulation;
            private bool incSubfolders;
            private bool incDrawings;
            private bool preRelPaths;
            /// <summary>
            /// Selections for files that already existed at their target path; SetFileUploadAction
            /// gives models with these document IDs the CheckIn action.
            /// </summary>
            private List<EdmSelItem> alreadyAvailableFiles = new List<EdmSelItem>();
            /// <summary>
            /// Selections returned by the add commit; they give models the Add action and the
            /// NewlyAdded flag, and ConfirmUploadFolder deletes them again afterwards.
            /// </summary>
            private List<EdmSelItem> newlyAdded = new List<EdmSelItem>();
            /// <summary>
            /// Bare file names being uploaded; GetAndSetModelStatusType warns about a locked file
            /// whose name is not in this list.
            /// </summary>
            private List<string> filesToUpload = new List<string>();
            /// <summary>
            /// Folder paths for downloads without subfolders; an item whose path contains one of
            /// these must equal it exactly (ignoring case) to be kept.
            /// </summary>
            private List<string> allowedPaths = new List<string>();
            /// <summary>
            /// Vault-relative upload folder; an empty value means the vault root, and SetFilePath
            /// then uses the vault name to place the display path.
            /// </summary>
            private string relativeUploadFolder = "";
            /// <summary>
            /// Keyed by bare file name; holds the sizes reported for uploads, which replace the
            /// vault's size for plain File models.
            /// </summary>
            private Dictionary<string, int> sizeMap = new Dictionary<string, int>();
            /// <summary>
            /// Local path of each folder created for the preview, mapped to its segment name;
            /// SetFilePath makes a path bold from the first prefix that is a key here.
            /// </summary>
            private Dictionary<string, string> newlyCreatedPaths = new Dictionary<string, string>();
            /// <summary>
            /// Folder or file IDs treated as roots for download filtering; a .cwr item is kept
            /// while simulation is off only when its parent folder ID or its own ID is listed here.
            /// </summary>
            private List<int> roots = new List<int>();

            public InData()
            {
                alreadyAvailableFiles = new List<EdmSelItem>();
                newlyAdded = new List<EdmSelItem>();
                sizeMap = new Dictionary<string, int>();
                relativeUploadFolder = "";
            }

            /// <summary>
            /// The list and dictionary properties return the live collections, so callers fill them
            /// in place rather than assigning new ones.
            /// </summary>
            public List<EdmSelItem> AlreadyAvailableFiles
            {
                get { return alreadyAvailableFiles; }
            }

            public List<EdmSelItem> NewlyAdded
            {
                get { return newlyAdded; }
            }

            public List<string> FilesToUpload
            {
                get { return filesToUpload; }
            }

            public List<string> AllowedPaths
            {
                get { return allowedPaths; }
            }

            public List<int> Roots
            {
                get { return roots; }
            }

            public Dictionary<string, int> SizeMap
            {
                get { return sizeMap; }
            }

            public Dictionary<string, string> NewlyCreatedPaths
            {
                get { return newlyCreatedPaths; }
            }

            public string RelativeUploadFolder
            {
                get { return relativeUploadFolder; }
                set { relativeUploadFolder = value; }
            }

            /// <summary>
            /// Upload makes SetFileUploadAction assign actions and sets version display to the
            /// local version; Download turns on the skip filters in CreateEdmRefItemToModel and
            /// shows referenced versions.
            /// </summary>
            public OperationType Operation
            {
                get { return operation; }
                set { operation = value; }
            }

            /// <summary>
            /// Read only during downloads: while it is off, .cwr files that are not under a listed
            /// root are skipped.
            /// </summary>
            public bool IncludeSimulation
            {
                get { return incSimulation; }
                set { incSimulation = value; }
            }

            /// <summary>
            /// Read only during downloads: while it is off and AllowedPaths is non-empty, items
            /// outside the allowed folders are skipped.
            /// </summary>
            public bool IncludeSubfolders
            {
                get { return incSubfolders; }
                set { incSubfolders = value; }
            }

            /// <summary>
            /// When set, CheckReferencesAndCreateNewModel and GetChildRefItems add each child's
            /// drawings; ConfirmUploadFolder adds root drawings whatever this says.
            /// </summary>
            public bool IncludeDrawings
            {
                get { return incDrawings; }
                set { incDrawings = value; }
            }

            public bool PreserveRelativePaths
            {
                get { return preRelPaths; }
                set { preRelPaths = value; }
            }
        }

        /// <summary>
        /// Results gathered over one tree build: two flags that stay true once any model sets them,
        /// and per-extension file counts that AddForCount fills.
        /// </summary>
        public class OutData
        {
            /// <summary>
            /// Raised when any visited item carries the blocking flag; later items never clear it.
            /// </summary>
            public bool hasBlockingWarning;
            /// <summary>
            /// Raised when any model ends with a non-zero status, or when a child walk in
            /// GetChildRefItems throws.
            /// </summary>
            public bool hasWarningOrError;
            public EdmIntCopyTreeFileCount fileCount;
            /// <summary>
            /// IDs already counted, so a file reached along several reference paths adds to the
            /// counts only once.
            /// </summary>
            private List<int> alreadyAddedForCount;

            public OutData()
            {
                alreadyAddedForCount = new List<int>();
            }

            // Counts each file once per extension kind:
            public void AddForCount(FileListModel model)
            {
                int modelId = model.Id;
                string modelName = model.Name;
                // Skips IDs already counted and models carrying a HashingWarning. A skipped
                // hashing-warning model is not recorded, so the same ID can still be counted when
                // it is met later with another status.
                if (!alreadyAddedForCount.Exists(f => f == model.Id) && model.FileStatus != StatusType.HashingWarning)
                {
                    alreadyAddedForCount.Add(modelId);
                    string extension = Path.GetExtension(modelName);
                    // Matches on the lowered extension. For example, Frame.SLDASM adds one to
                    // AsmCount, and a .cwr that is not a root model adds one to both SimCount and
                    // RefSimCount.
                    switch (extension.ToLower())
                    {
                        case ".sldasm":
                            fileCount.AsmCount++;
                            break;
                        case ".slddrw":
                            fileCount.DrwCount++;
                            break;
                        case ".sldprt":
                            fileCount.PrtCount++;
                            break;
                        case ".cwr":
                            fileCount.SimCount++;
                            if (!model.IsRootModel)
                            {
                                fileCount.RefSimCount++;
                            }
                            break;
                        default:
                            // Any other extension, including a name without one, counts as other.
                            fileCount.OthCount++;
                            break;
                    }
                }
            }
        }

        public PDMFileUploader(PDM pdm)
        {
            this.pdm = pdm;
        }

        /// <summary>
        /// Preview for single-file uploads. It writes nothing to the vault; it only sets
        /// InternalAction to Add or CheckIn, or sets Error and leaves the action at None. For an
        /// existing file the checks run in this order: the file must be checked out, by this user,
        /// the user must have the check-in/out right in its folder, and the lock must be on this
        /// server's machine. The first check that fails sets the error.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
        internal static void ConfirmUploadFiles(PDM pdm, ref UploadParam[] uploads)
        {
            // The user's ID is compared with the lock owner's ID for files that already exist.
            IEdmUser5 user = pdm.User;

            foreach (UploadParam u in uploads)
            {

                // Each upload is checked on its own, so one failing upload does not stop the
                // others.
                try
                {
                    // When file path is empty meaning it is added to the root folder,
                    // file.getlocaldatapath (cf. usage in GetFileFromPath) returns the path of the VAULT + the SUBFOLDER where the file has been added in the root,
                    // even if the file is in the VAULT ROOT folder. 
                    // Consequently the file is not retrieved and we believe we add a new one, instead of checking in an existing one.
                    // To remedy this, since the file is nothing in the uploads from Javascript, we set it to string.Empty, and not null.
                    if(u.VaultPath == null)
                    {
                        u.VaultPath = string.Empty;
                    }

                    string folderPath = pdm.Vault.GetLocalVaultPath(u.VaultPath);
                    // The vault folder's local path plus the bare file name is the path that
                    // GetFileFromPath resolves to a vault file.
                    string filePath = Path.Combine(folderPath, u.FileName);

                    IEdmFolder5 folder;
                    // A null file means no vault file exists at that path, so the upload is
                    // treated as new; in that case the add branch looks up the folder itself.
                    IEdmFile5 file = pdm.Vault.GetFileFromPath(filePath, out folder);

                    // Reset before the checks, so an upload that fails below keeps no action from
                    // an earlier call.
                    u.InternalAction = UploadAction.None;
                    u.Type = ItemType.File;

                    if (file == null)
                    {
                        folder = pdm.Vault.GetFolderFromPath(folderPath);
                        if (folder == null)
                        {
                            u.Error = Localization.LocalizationManager.GetLocalizedString("Errors.VaultFolderNotFound");
                            continue;
                        }

                        // An add needs the add-file right on the target folder, which is checked
                        // with no file ID.
                        if (!folder.HasRightsEx(RightAddFile, 0))
                        {
                            u.Error = Localization.LocalizationManager.GetLocalizedString("Errors.Folder.MissingRightToAddFilesToFolder");
                            continue;
                        }

                        u.InternalAction = UploadAction.Add;
                    }
                    else
                    {
                        string checkedOutComputer = file.LockedOnComputer;
                        // Name of the machine running this server; it must match the computer the
                        // file was checked out on.
                        string curComputer = System.Web.HttpContext.Current.Server.MachineName;

                        // A file that is not checked out cannot be checked in, so the upload is
                        // refused.
                        if (!file.IsLocked)
                        {
                            u.Error = Localization.LocalizationManager.GetLocalizedString("Errors.File.CannotBeCheckedInBecauseItAlreadyIs");
                            continue;
                        }

                        // A check-out by another user is refused here, even for users who hold the
                        // right to check in for others.
                        if (file.LockedByUserID != user.ID)
                        {
                            u.Error = Localization.LocalizationManager.GetLocalizedString("Errors.File.IsCheckedOutByAnotherUser");
                            continue;
                        }

                        // The check-in/out right is checked for this particular file within its
                        // folder.
                        if (!folder.HasRightsEx(RightCheckInOut, file.ID))
                        {
                            u.Error = Localization.LocalizationManager.GetLocalizedString("Errors.Folder.MissingRightToCheckInOutFilesToThisFolder");
                            continue;
                        }

                        // Exact, case-sensitive string comparison of machine names.
                        if (checkedOutComputer != curComputer)
                        {
                            u.Error = Localization.LocalizationManager.GetLocalizedString("Errors.File.IsCheckedOutOnAnotherComputer");
                            continue;
                        }

                        u.InternalAction = UploadAction.CheckIn;
                    }
                }
                catch (Exception e)
                {
                    // Any exception becomes this upload's Error, and the loop moves on to the next
                    // upload.
                    u.Error = e.Message;
                    continue;
                }
            }
        }

        /// <summary>
        /// Resolves both paths to full form and tests, ignoring case, that the path starts with the
        /// base plus a trailing separator, so segments with '..' that climb out of the base are
        /// rejected. An empty argument stands for the current directory, and any path error returns
        /// false. Example: base C:\Up and path C:\Up\..\x.txt resolve to C:\Up\ and C:\x.txt, which
        /// fails. C:\Upload\a also fails, and so does C:\Up itself, since neither starts with
        /// C:\Up\.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            try
            {
                string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    basePath += Path.DirectorySeparatorChar;
                }
                string fullPath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Orders uploads by their numeric FileType value first, then by a culture-sensitive
        /// comparison of file names. Uploads with a lower FileType value therefore all come before
        /// any with a higher value, and the batch add receives files in that order.
        /// </summary>
        private static int CompareUploadParamByExtension(UploadParam x, UploadParam y)
        {
            if (x.FileType == y.FileType)
                return String.Compare(x.FileName, y.FileName);
            else
                return (int)x.FileType - (int)y.FileType;
        }

        /// <summary>
        /// Performs uploads that ConfirmUploadFiles has already classified. Each staged file is
        /// either queued on the batch add or copied over its checked-out local vault copy and
        /// selected. All adds are then committed, the whole selection is checked in as one batch,
        /// renaming follows only after a check-in that was not rolled back, and staged files are
        /// deleted whatever the outcome. The sorted list holds the same objects as uploads, so
        /// per-file errors set in the loop reach the caller's array.
        /// </summary>
        internal static void Upload(PDM pdm, ref UploadParam[] uploads, string localUploadPath) //in:uploads, out:uploads
        {
            // Create new list which can be sorted:
            List<UploadParam> lstUploads = new List<UploadParam>(uploads);
            // Sort by document type extension:
            lstUploads.Sort(CompareUploadParamByExtension);

            // Both utilities exist for this call only; the add queue fills inside the loop and is
            // committed once, after it.
            IEdmBatchAdd2 batchAdd = pdm.Vault.CreateUtility(UtilityBatchAdd) as IEdmBatchAdd2;
            IEdmBatchUnlock batchUnlock = (IEdmBatchUnlock)pdm.Vault.CreateUtility(UtilityBatchUnlock);

            // Document and folder IDs of the existing files that were overwritten; AddFiles later
            // appends the newly added files.
            List<EdmSelItem> selectedItems = new List<EdmSelItem>();


            // The sorted order decides the order in which files are queued on the batch add.
            foreach (UploadParam u in lstUploads)
            {
                try
                {
                    // When file path is empty meaning it is added to the root folder,
                    // file.getlocaldatapath (cf. usage in GetFileFromPath) returns the path of the VAULT + the SUBFOLDER where the file has been added in the root,
                    // even if the file is in the VAULT ROOT folder. 
                    // Consequently the file is not retrieved and we believe we add a new one, instead of checking in an existing one.
                    // To remedy this, since the file is nothing in the uploads from Javascript, we set it to string.Empty, and not null.

                    if (String.IsNullOrEmpty(u.VaultPath))
                    {
                        u.VaultPath = "";
                    }

                    // Stays false until CheckInFiles marks every upload succeeded after an unlock
                    // with no failures.
                    u.Succeeded = false;
                    u.Type = ItemType.File;

                    string folderPath = pdm.Vault.GetLocalVaultPath(u.VaultPath);
                    string filePath = Path.Combine(folderPath, u.FileName);
                    string uploadedFile = Path.Combine(localUploadPath, u.FileName);

                    // The target must resolve inside the vault root; a file name whose '..'
                    // segments climb out is refused with the folder-not-found error.
                    if (!IsInsideFolder(pdm.Vault.RootFolderPath, filePath))
                    {
                        u.Error = Localization.LocalizationManager.GetLocalizedString("Errors.VaultFolderNotFound");
                        continue;
                    }

                    // The staged copy must lie inside the staging folder and exist; otherwise the
                    // upload gets the not-found error and is skipped.
                    if (!IsInsideFolder(localUploadPath, uploadedFile) || !File.Exists(uploadedFile))
                    {
                        u.Error = Localization.LocalizationManager.GetLocalizedString("Errors.UploadedFileNotFound");
                        continue;
                    }

                    // File.Copy with overwrite fails on a read-only target, so the attributes of
                    // an existing local file are reset before anything else.
                    if (File.Exists(filePath))
                    {
                        File.SetAttributes(filePath, FileAttributes.Normal);
                    }
                    IEdmFolder5 folder = pdm.Vault.GetFolderFromPath(folderPath);
                    if (folder == null)
                    {
                        u.Error = Localization.LocalizationManager.GetLocalizedString("Errors.VaultFolderNotFound");
                        continue;
                    }

                    try
                    {
                        // Uploads classified as Add are queued on the batch add with the target
                        // folder's ID; all others take the copy-and-select path.
                        if (u.InternalAction == UploadAction.Add)
                        {
                            // Nothing reaches the vault yet; the content is read from the staging
                            // folder when AddFiles commits.
                            batchAdd.AddFileFromPath(uploadedFile, folder.ID, 0, "", 0);
                        }
                        else
                        {
                            // Overwrites the local copy of the checked-out file with the uploaded
                            // content; the check-in later stores it as a new version.
                            File.Copy(uploadedFile, filePath, true);
                            // Now we verify that the file is already in the parent based on the paths.
                            IEdmFile5 file = pdm.Vault.GetFileFromPath(filePath, out folder);
                            // If the path does not resolve to a vault file, the copy stays on disk
                            // but nothing is selected for check-in.
                            if (file != null)
                            {
                                EdmSelItem item = new EdmSelItem()
                                {
                                    mlDocID = file.ID,
                                    mlProjID = folder.ID,
                                };
                                selectedItems.Add(item);
                                // Store FileID so the file can be located later on:
                                u.FileIDAfterUpload = file.ID;
                                // Store Current Version number so the file can be retrieved later on:
                                u.CurrentVersion = file.CurrentVersion;
                            }
                        }
                    }
                    catch (COMException e)
                    {
                        // Mandatory card value missing:
                        if (e.ErrorCode == (int)EdmResultErrorCodes_e.E_EDM_MISSING_MANDATORY_VALUE)
                        {
                            // Turns the missing-mandatory-value COM error into a plain Exception
                            // with a localized message; the per-upload handler below catches only
                            // COMException, so this one leaves Upload.
                            throw new Exception(Localization.LocalizationManager.GetLocalizedString("Errors.MandatoryValueMissing"));
                        }
                        throw e;
                    }
                }
                catch (COMException e)
                {
                    // Other COM errors are recorded on this upload, and the loop continues with
                    // the next one.
                    u.Error = e.Message;
                }
            }

            try
            {
                // AddFiles appends the newly added files to selectedItems, so they are checked in
                // together with the existing ones. Renaming runs last, on the checked-in files, and
                // only when the check-in was not rolled back.
                AddFiles(batchAdd, ref selectedItems, ref uploads);
                if (CheckInFiles(pdm, batchUnlock, selectedItems, ref uploads))
                    RenameDangerousFileExtensions(pdm, selectedItems, ref uploads);
            }
            catch (COMException e)
            {
                // The localized message needs both the IEdmVault11 and the internal vault
                // interfaces; if the vault does not implement IEdmVault11, the per-upload errors
                // are left unchanged.
                IEdmVault11 vault = pdm.Vault as IEdmVault11;
                if (vault != null)
                {
                    IEdmVaultInternal vaultInternal = pdm.Vault as IEdmVaultInternal;
                    string msg = PDMUtility.GetPDMErrorMessage(
                        vault.GetErrorName(e.ErrorCode),
                        vaultInternal.IntGetLocalizedErrorMessage((int)Localization.LocalizationManager.PDMLanguageCode, e.ErrorCode)
                    );
                    // One batch-level message replaces the Error of every upload, including any
                    // earlier per-file message.
                    foreach (UploadParam u in uploads)
                    {
                        u.Error = msg;
                    }
                }
            }

            // removing the uploaded files:
            foreach (UploadParam u in uploads)
            {
                // Cleanup runs after success and failure alike; the containment check keeps every
                // delete inside the staging folder.
                string uploadedFile = Path.Combine(localUploadPath, u.FileName);
                if (IsInsideFolder(localUploadPath, uploadedFile) && File.Exists(uploadedFile))
                {
                    File.Delete(uploadedFile);
                }
            }
        }

        /// <summary>
        /// Uploads a folder tree. Each upload's RelativePath, with forward slashes turned into
        /// backslashes, places the file under the chosen vault folder, optionally without its
        /// top-level folder. Existing vault files at the target are overwritten locally and
        /// selected; missing files are queued for the batch add after any missing subfolders are
        /// created. Uploads marked NotPartOfUploadFolder carry a path that already names the vault
        /// folder; it is rewritten against the local folder, and no staged content is copied over
        /// existing files for them. Commit, check-in, error spreading and cleanup follow Upload,
        /// without renaming.
        /// </summary>
        internal static void UploadFolder(PDM pdm, ref UploadParam[] uploads, bool incTopLevelFolder, string localUploadPath)
        {
            // Create new list which can be sorted:
            List<UploadParam> lstUploads = new List<UploadParam>(uploads);
            // Sort by document type extension:
            lstUploads.Sort(CompareUploadParamByExtension);

            IEdmBatchAdd2 batchAdd = pdm.Vault.CreateUtility(UtilityBatchAdd) as IEdmBatchAdd2;
            IEdmBatchUnlock batchUnlock = (IEdmBatchUnlock)pdm.Vault.CreateUtility(UtilityBatchUnlock);

            List<EdmSelItem> selectedItems = new List<EdmSelItem>();
            // Relative paths already handled, compared ignoring case, so two uploads that resolve
            // to the same target are processed only once.
            List<string> added_items = new List<string>();

            foreach (UploadParam u in lstUploads)
            {
                try
                {
                    // When file path is empty meaning it is added to the root folder,
                    // file.getlocaldatapath (cf. usage in GetFileFromPath) returns the path of the VAULT + the SUBFOLDER where the file has been added in the root,
                    // even if the file is in the VAULT ROOT folder. 
                    // Consequently the file is not retrieved and we believe we add a new one, instead of checking in an existing one.
                    // To remedy this, since the file is nothing in the uploads from Javascript, we set it to string.Empty, and not null.
                    if (String.IsNullOrEmpty(u.VaultPath))
                    {
                        u.VaultPath = "";
                    }

                    u.Succeeded = false;
                    u.Type = ItemType.File;

                    string folderPath = pdm.Vault.GetLocalVaultPath(u.VaultPath);
                    string fileName = u.FileName;
                    // The client sends forward slashes, and vault paths need backslashes.
                    string rpath = u.RelativePath.Replace('/', '\\');

                    // These uploads have paths that already start with the vault folder, or with
                    // the vault name at the root. The first occurrence of that folder plus a
                    // backslash is cut, and the rest is joined to the local folder, which makes
                    // rpath a full local path. Example: VaultPath Projects and RelativePath
                    // Projects\A\b.sldprt give the local Projects folder joined with A\b.sldprt.
                    if (u.NotPartOfUploadFolder)
                    {
                        // RelativePath is set to u in UploadFolder:  
                        u.RelativePath = u.RelativePath.Replace("<b>", "");
                        u.RelativePath = u.RelativePath.Replace("</b>", "");

                        // Case: Vault name is *included* or *not* in vault path.
                        string relativeUploadFolder = u.VaultPath.Length > 0 ? u.VaultPath : pdm.Vault.Name;
                        // Escaped so that backslashes in the folder name match literally; the
                        // replace below removes only the first match.
                        Regex rgx = new Regex(Regex.Escape(relativeUploadFolder + "\\"));
                        string newRelativePath = rgx.Replace(u.RelativePath, "", 1);

                        // Set re-written relative path
                        rpath = Path.Combine(folderPath, newRelativePath);
                    }

                    // Drops the first segment, the name of the dropped folder, so its contents
                    // land directly in the target; for example, Top\A\b.sldprt becomes A\b.sldprt.
                    // rpath must contain a backslash here, or Substring receives a length of -1
                    // and throws.
                    if (!incTopLevelFolder && !u.NotPartOfUploadFolder)
                    {
                        string sub = rpath.Substring(0, rpath.IndexOf('\\'));
                        rpath = rpath.Substring(sub.Length + 1);
                    }

                    // Set the target path differently if it's been computed above
                    string filePath = !u.NotPartOfUploadFolder ? Path.Combine(folderPath, rpath) : rpath;
                    string uploadedFile = Path.Combine(localUploadPath, fileName);

                    if (!IsInsideFolder(pdm.Vault.RootFolderPath, filePath))
                    {
                        u.Error = Localization.LocalizationManager.GetLocalizedString("Errors.VaultFolderNotFound");
                        continue;
                    }

                    if (!IsInsideFolder(localUploadPath, uploadedFile))
                    {
                        u.Error = Localization.LocalizationManager.GetLocalizedString("Errors.UploadedFileNotFound");
                        continue;
                    }

                    // Uploads from outside the folder may have no staged copy; only members of the
                    // folder must have one.
                    if (!File.Exists(uploadedFile) && !u.NotPartOfUploadFolder) // Store to documents if no upload file found
                    {
                        u.Error = Localization.LocalizationManager.GetLocalizedString("Errors.UploadedFileNotFound");
                        continue;
                    }

                    // Get the folder that has the local path ..
                    IEdmFolder5 folder = pdm.Vault.GetFolderFromPath(folderPath);
                    if (folder == null)
                    {
                        u.Error = Localization.LocalizationManager.GetLocalizedString("Errors.VaultFolderNotFound");
                        continue;
                    }

                    // Don't recommit the same file or path multiple times ..
                    string result = Array.Find(added_items.ToArray(), path => 0 == String.Compare(path, rpath, true));
                    if (result != null)
                    {
                        continue;
                    }
                    added_items.Add(rpath);

                    // Try to load this as a file in the Vault database:
                    IEdmFolder5 found_folder = null;
                    // found_folder receives the folder holding the file, which supplies the parent
                    // ID for the selection.
                    IEdmFile5 file = pdm.Vault.GetFileFromPath(filePath, out found_folder);
                    if (file != null)
                    {
                        if (File.Exists(filePath))
                        {
                            File.SetAttributes(filePath, FileAttributes.Normal);
                        }                        

                        // Only staged members of the folder are copied over the local vault file;
                        // other uploads are selected as they already are.
                        if (!u.NotPartOfUploadFolder)
                        {
                            File.Copy(uploadedFile, filePath, true);
                        }                        

                        EdmSelItem item = new EdmSelItem()
                        {
                            mlDocID = file.ID,
                            mlProjID = found_folder.ID
                        };
                        selectedItems.Add(item);

                        // Store FileID so the file can be located later on:
                        u.FileIDAfterUpload = file.ID;
                        // Store Current Version number so the file can be retrieved later on:
                        u.CurrentVersion = file.CurrentVersion;
                    }
                    else
                    {
                        // Consider lower directories ..
                        string lower_directory = Path.GetDirectoryName(rpath);

                        // .. and get the folder object (only perform folder add on new folders)
                        string target = Path.Combine(folderPath, lower_directory);
                        // Fast path: the whole subfolder already exists. When rpath has no
                        // directory part, target is the upload folder itself.
                        IEdmFolder5 found = pdm.Vault.GetFolderFromPath(target);
                        // Otherwise the path is walked one segment at a time from the upload
                        // folder, reusing folders that exist and creating missing ones under the
                        // last folder reached. Example: for A\B\c.txt where only A exists, A is
                        // reused and B is created inside it.
                        if (found == null)
                        {
                            // Something wrong with the folders, push entire path to the target folder:
                            string[] lower_directories = lower_directory.Split('\\');
                            target = folderPath;
                            for (int n = 0; lower_directories.Length > n; ++n)
                            {
                                target = Path.Combine(target, lower_directories[n]);
                                found = pdm.Vault.GetFolderFromPath(target);
                                // Creation needs a current folder; once folder is null, later
                                // segments can only take folders that already exist.
                                if (found == null && folder != null)
                                {
                                    folder = folder.CreateFolderPath(lower_directories[n], 0);
                                }
                                else
                                    folder = found;
                            }
                        }
                        else
                            folder = found;

                        // A null folder means the file is not queued and no error is set on the
                        // upload.
                        if (folder != null)
                            batchAdd.AddFileFromPath(uploadedFile, folder.ID, 0, "", 0);
                    }
                }
                catch (COMException e)
                {
                    u.Error = e.Message;
                }
            }

            try
            {
                AddFiles(batchAdd, ref selectedItems, ref uploads);
                // Unlike Upload, the check-in result is not used, and no extension renaming
                // follows.
                CheckInFiles(pdm, batchUnlock, selectedItems, ref uploads);
            }
            catch (COMException e)
            {
                // Same batch-error handling as in Upload: one localized message is written to
                // every upload when the vault implements IEdmVault11.
                IEdmVault11 vault = pdm.Vault as IEdmVault11;
                if (vault != null)
                {
                    IEdmVaultInternal vaultInternal = pdm.Vault as IEdmVaultInternal;
                    string msg = PDMUtility.GetPDMErrorMessage(
                        vault.GetErrorName(e.ErrorCode),
                        vaultInternal.IntGetLocalizedErrorMessage((int)Localization.LocalizationManager.PDMLanguageCode, e.ErrorCode)
                    );
                    foreach (UploadParam u in uploads)
                    {
                        u.Error = msg;
                    }
                }
            }

            // removing the uploaded files:
            foreach (UploadParam u in uploads)
            {
                // Staged copies are deleted whatever the outcome, only when they lie inside the
                // staging folder.
                string uploadedFile = Path.Combine(localUploadPath, u.FileName);
                if (IsInsideFolder(localUploadPath, uploadedFile) && File.Exists(uploadedFile))
                {
                    File.Delete(uploadedFile);
                }
            }
        }

        /// <summary>
        /// Preview for a folder upload that returns the tree the user confirms. It resolves each
        /// target as UploadFolder does, selects existing files, creates missing folders and really
        /// adds missing files, then builds a check-in tree with the confirm flags and turns it into
        /// FileListModel trees in upFolderRefsData. Afterwards it deletes the files it added and
        /// the folders it created for the first segment of a path. It also reports whether a
        /// top-level folder can be created and is included, and the first per-upload error.
        /// </summary>
        internal static void ConfirmUploadFolder(PDM pdm, ref UploadFolderParams upFolderParams, string localUploadPath,
            ref UploadFolderRefsData upFolderRefsData)
        {
            // Array copy of the requested files; AddFiles writes FileIDAfterUpload into it, and
            // the tree's comment comes from its first element.
            UploadParam[] _uploads = upFolderParams.files.ToArray();
            // Create new list which can be sorted:
            List<UploadParam> lstUploads = new List<UploadParam>(_uploads);
            // Only folders created for the first segment of a path are put here, and they are
            // deleted at the end.
            List<DeleteParam> foldersToDelete = new List<DeleteParam>();
            // Sort by document type extension:
            lstUploads.Sort(CompareUploadParamByExtension);


            // Files queued here are committed only when no upload reported an error.
            IEdmBatchAdd2 batchAdd = pdm.Vault.CreateUtility(UtilityBatchAdd) as IEdmBatchAdd2;
            // Carries the upload inputs into the tree-building calls; Operation Upload makes
            // models receive CheckIn or Add actions and shows local versions.
            InData informList = new InData();
            informList.AlreadyAvailableFiles.Clear();
            informList.NewlyAdded.Clear();
            informList.SizeMap.Clear();
            informList.FilesToUpload.Clear();
            // Used as input for enumeration recursion ..
            informList.Operation = InData.OperationType.Upload;

            // Set when at least one file was queued, so the add commit runs only when there is
            // something to add.
            bool addedFiles = false;

            // The caller may pass no list; models are appended to whatever the caller supplied.
            if (upFolderRefsData.models == null)
            {
                upFolderRefsData.models = new List<FileListModel>();
            }

            foreach (UploadParam u in lstUploads)
            {
                try
                {
                    // If CWA is in slave mode, we skip adding a specific UploadParam if
                    // the flag NotPartOfUploadFolder is set
                    if (
                        !(upFolderParams.reCreateTree && u.NotPartOfUploadFolder)
                        )
                    {
                        // When file path is empty meaning it is added to the root folder,
                        // file.getlocaldatapath (cf. usage in GetFileFromPath) returns the path of the VAULT + the SUBFOLDER where the file has been added in the root,
                        // even if the file is in the VAULT ROOT folder. 
                        // Consequently the file is not retrieved and we believe we add a new one, instead of checking in an existing one.
                        // To remedy this, since the file is nothing in the uploads from Javascript, we set it to string.Empty, and not null.
                        if (String.IsNullOrEmpty(u.VaultPath))
                        {
                            u.VaultPath = "";
                        }                        

                        //To be used for update tree, so that we won't have to do it javascript side ..
                        informList.RelativeUploadFolder = u.VaultPath; 

                        // Stays false in this method; the preview never checks files in.
                        u.Succeeded = false;
                        u.Type = ItemType.File;

                        // The key is the bare file name, so of two uploads with the same name in
                        // different subfolders the later one's size is kept.
                        informList.SizeMap[u.FileName] = u.FileSize;

                        // Get the folder that has the local path ..
                        string folderPath = pdm.Vault.GetLocalVaultPath(u.VaultPath);

                        // When the tree is re-created, clean the markup and adjust the top level folder of the relative path:
                        if (upFolderParams.reCreateTree)
                        {
                            // Markup tags are removed before the path is used, since they are not
                            // part of folder names.
                            u.RelativePath = u.RelativePath.Replace("<b>", "");
                            u.RelativePath = u.RelativePath.Replace("</b>", "");
                            // Without the top-level folder, the first occurrence of a backslash
                            // plus the top-level name is cut. Example: Projects\Top\A\b.txt with
                            // the name Top becomes Projects\A\b.txt.
                            if (!upFolderParams.incTopLevelFolder)
                            {
                                string topLevelPart = "\\" + upFolderParams.topLevelFolderName;
                                Regex topLevelRgx = new Regex(Regex.Escape(topLevelPart));
                                string newRelativePath = topLevelRgx.Replace(u.RelativePath, "", 1);
                                if (string.Compare(newRelativePath, u.RelativePath, StringComparison.CurrentCulture) == 0)
                                {
                                    newRelativePath = u.RelativePath.Replace(topLevelPart, "");
                                }
                                u.RelativePath = newRelativePath;
                            }
                            else
                            {
                                // With the top-level folder, the top-level name is inserted after
                                // the first occurrence of the upload folder (or of the vault name
                                // at the root). Example: Projects\A\b.txt with the name Top
                                // becomes Projects\Top\A\b.txt.
                                string relativeUploadFolder = u.VaultPath.Length > 0 ? u.VaultPath : pdm.Vault.Name;
                                string withTopLevelFolder = relativeUploadFolder + "\\" + upFolderParams.topLevelFolderName;
                                Regex uploadFolderRgx = new Regex(Regex.Escape(relativeUploadFolder));
                                u.RelativePath = uploadFolderRgx.Replace(u.RelativePath, withTopLevelFolder, 1);
                            }
                        }

                        // Bare names only; GetAndSetModelStatusType compares models with these
                        // names ignoring case.
                        string fileName = u.FileName;
                        // File position in virtual folder of present working directory:
                        informList.FilesToUpload.Add(fileName);

                        // Java sets all directory paths unix style. Convert back to windows paradigm to work in the vault.
                        string rpath = -1 != u.RelativePath.IndexOf('/') ? u.RelativePath.Replace('/', '\\') : u.RelativePath;

                        // subFolderName stays empty when the branch below does not run, that is,
                        // on re-creation without the top-level folder.
                        string subFolderName = "";
                        string topFolderName = "";
                        // If the path is empty = PDM root folder
                        if (u.VaultPath.Length > 0)
                        {
                            // Last segment of the vault folder; for example, Projects\Sub gives
                            // Sub. The vault root uses the vault name instead.
                            int separatorItem = u.VaultPath.LastIndexOf('\\') + 1;
                            topFolderName = u.VaultPath.Substring(separatorItem);
                        }
                        else
                        {
                            topFolderName = pdm.Vault.Name;
                        }

                        // Decides below whether the first segment of rpath is kept as a folder to
                        // create under the upload folder.
                        bool startsWithVaultFolder = false;
                        // A missing folder at folderPath grants no right here; the folder check below
                        // reports it.
                        bool hasRightsToCreateNewFolder = pdm.Vault.GetFolderFromPath(folderPath)?.HasRightsEx(RightCreateFolder, 0) == true;
                        // Only ever raised here: once the upload folder of any upload grants the
                        // right, the flag stays true.
                        if (!upFolderRefsData.canCreateTopLevelFolder)
                        {
                            upFolderRefsData.canCreateTopLevelFolder = hasRightsToCreateNewFolder;
                        }

                        // this path should be used when reCreateTree is false or when it's true and incTopLevelFolder is true.
                        if (!upFolderParams.reCreateTree || (upFolderParams.reCreateTree && upFolderParams.incTopLevelFolder))
                        {
                            // Remove the first subfolder of a path if it coincides with the upload folder ..
                            if (upFolderParams.reCreateTree)
                            {
                                // Remove everything before the top folder name (topFolderName)
                                string relativeUploadFolder = u.VaultPath.Length > 0 ? u.VaultPath : pdm.Vault.Name;
                                // Cuts the first occurrence of the upload folder plus a backslash,
                                // leaving a path relative to it.
                                Regex rgx = new System.Text.RegularExpressions.Regex(System.Text.RegularExpressions.Regex.Escape(relativeUploadFolder + "\\"));
                                rpath = rgx.Replace(rpath, "", 1);
                            }

                            // First segment of the remaining path; rpath must contain a backslash,
                            // or Substring receives a length of -1 and throws.
                            subFolderName = rpath.Substring(0, rpath.IndexOf('\\'));
                            IEdmFolder5 currentSubFolder = pdm.Vault.GetFolderFromPath(Path.Combine(folderPath, subFolderName));
                            if (upFolderParams.reCreateTree)
                            {
                                string altFolderPath = Path.Combine(folderPath, subFolderName);
                                // Convert.ToBoolean is true for any non-zero Compare result, so
                                // this holds when the right is present and the two paths differ,
                                // ignoring case. altFolderPath is folderPath plus a segment, so it
                                // differs whenever that segment is not empty.
                                startsWithVaultFolder = hasRightsToCreateNewFolder && Convert.ToBoolean(string.Compare(folderPath, altFolderPath, true));
                            }
                            else
                            {
                                // True when the right is present and the first segment differs
                                // from the vault folder's last segment, ignoring case. Example:
                                // vault folder Projects\Sub with rpath Top\a.txt compares Sub with
                                // Top, giving true; with rpath Sub\a.txt it gives false.
                                startsWithVaultFolder = hasRightsToCreateNewFolder && Convert.ToBoolean(string.Compare(topFolderName, subFolderName, true));
                            }                            
                        }                            

                        // When false, the first segment is dropped (without re-creation) or the
                        // upload-folder prefix is cut (with re-creation); when true, rpath is
                        // kept, so its first segment is created as a folder.
                        if (!startsWithVaultFolder)
                        {
                            if (!upFolderParams.reCreateTree)
                            {
                                // rpath must contain a backslash here too, or Substring throws.
                                string sub = rpath.Substring(0, rpath.IndexOf('\\'));
                                rpath = rpath.Substring(sub.Length + 1);
                            } else
                            {
                                // Remove the first subfolder of a path if it coincides with the upload folder ..
                                // Remove everything before the top folder name (topFolderName)
                                string relativeUploadFolder = u.VaultPath.Length > 0 ? u.VaultPath : pdm.Vault.Name;
                                Regex rgx = new System.Text.RegularExpressions.Regex(System.Text.RegularExpressions.Regex.Escape(relativeUploadFolder + "\\"));
                                rpath = rgx.Replace(rpath, "", 1);
                            }                            
                        }

                        // Only ever raised: true once any upload keeps its first segment; the
                        // non-short-circuit & gives the same result as &&.
                        if (!upFolderRefsData.incTopLevelFolder & startsWithVaultFolder)
                        {
                            upFolderRefsData.incTopLevelFolder = true;
                        }

                        // On re-creation, the caller's settings are echoed back; otherwise the
                        // first subfolder name seen is recorded once as the top-level name.
                        if (upFolderParams.reCreateTree)
                        {
                            upFolderRefsData.topLevelFolderName = upFolderParams.topLevelFolderName; 
                            upFolderRefsData.incTopLevelFolder = upFolderParams.incTopLevelFolder;
                        }
                        else 
                        {
                            if (upFolderRefsData.topLevelFolderName == null)
                            {
                                upFolderRefsData.topLevelFolderName = subFolderName;
                            }                            
                        }
                        

                        // rpath is relative at this point, so the target is the local upload
                        // folder joined with it.
                        string filePath = Path.Combine(folderPath, rpath);
                        string uploadedFile = Path.Combine(localUploadPath, fileName);

                        // Same containment checks as in Upload, applied to the resolved target and
                        // to the staged copy.
                        if (!IsInsideFolder(pdm.Vault.RootFolderPath, filePath))
                        {
                            u.Error = Localization.LocalizationManager.GetLocalizedString("Errors.VaultFolderNotFound");
                            continue;
                        }

                        // Unlike UploadFolder, every upload here needs a staged copy.
                        if (!IsInsideFolder(localUploadPath, uploadedFile) || !File.Exists(uploadedFile))
                        {
                            u.Error = Localization.LocalizationManager.GetLocalizedString("Errors.UploadedFileNotFound");
                            continue;
                        }

                        if (File.Exists(filePath))
                        {
                            File.SetAttributes(filePath, FileAttributes.Normal);
                        }

                        // Get the folder that has the local path ..
                        IEdmFolder5 folder = pdm.Vault.GetFolderFromPath(folderPath);
                        // A missing upload folder is reported on this upload; the first such error
                        // later cancels the whole preview.
                        if (folder == null)
                        {
                            u.Error = Localization.LocalizationManager.GetLocalizedString("Errors.VaultFolderNotFound");
                            continue;
                        }

                        // Try to load this as a file in the Vault database:
                        IEdmFolder5 fileFolder = null;
                        // Existing files are only selected for the preview tree; nothing is copied
                        // over them here.
                        IEdmFile5 file = pdm.Vault.GetFileFromPath(filePath, out fileFolder);
                        if (file != null)
                        {
                            EdmSelItem selected_item = new EdmSelItem()
                            {
                                mlDocID = file.ID,
                                mlProjID = fileFolder.ID
                            };
                            // These selections give the matching models the CheckIn action in
                            // SetFileUploadAction.
                            informList.AlreadyAvailableFiles.Add(selected_item);
                        }
                        else
                        {
                            // Consider lower directories ..
                            string lower_directory = Path.GetDirectoryName(rpath);
                    
                            // .. and get the folder object (only perform folder add on new folders)
                            string target = Path.Combine(folderPath, lower_directory);
                            // Same segment walk as in UploadFolder, except that each created
                            // folder is also recorded for display and cleanup.
                            IEdmFolder5 found = pdm.Vault.GetFolderFromPath(target);
                            if (found == null)
                            {
                                // Something wrong with the folders, push entire path to the target folder:
                                string[] lower_directories = lower_directory.Split('\\');
                                target = folderPath;
                                for (int n = 0; lower_directories.Length > n; ++n)
                                {
                                    target = Path.Combine(target, lower_directories[n]);
                                    found = pdm.Vault.GetFolderFromPath(target);
                                    if (found == null && folder != null)
                                    {
                                        folder = folder.CreateFolderPath(lower_directories[n], 0);
                                        // Lets SetFilePath mark this folder and every segment
                                        // after it in bold in the display path.
                                        informList.NewlyCreatedPaths.Add(folder.LocalPath, lower_directories[n]);
                                        // Only a folder created for the first segment of a walk is
                                        // queued for deletion after the preview.
                                        if (folder != null && n == 0)
                                        {
                                            foldersToDelete.Add(
                                                new DeleteParam() {
                                                    ItemPath = folder.LocalPath,
                                                    ItemType = ItemType.Folder,
                                                    ID = folder.ID.ToString(),
                                                }
                                            );
                                        }
                                    }
                                    else
                                        folder = found;
                                }
                            }
                            else
                                folder = found;

                            if (folder != null)
                            {
                                // Queued only; AddFiles commits it after the loop, when no upload
                                // has an error.
                                batchAdd.AddFileFromPath(uploadedFile, folder.ID, 0, "", 0);
                                addedFiles = true;
                            }
                        }
                    }
                }
                catch (COMException e)
                {
                    u.Error = e.Message;
                }
            }

            try
            {
                // One failed upload cancels the preview: its message is returned, nothing is
                // committed, and the queued adds never reach the vault.
                UploadParam up = lstUploads.Find(f => 
                f.Error != null &&
                f.Error.Length > 0 
                );
                if (up != null)
                {
                    upFolderRefsData.errorInOperation = true;
                    upFolderRefsData.errorString = up.Error;
                }
                else
                {
                    upFolderRefsData.errorInOperation = false;
                    if (addedFiles)
                    {
                        // The committed files become NewlyAdded, which marks models as new and
                        // Add, and which the cleanup below deletes.
                        List<EdmSelItem> newlyAdded = new List<EdmSelItem>();
                        AddFiles(batchAdd, ref newlyAdded, ref _uploads);
                        informList.NewlyAdded.AddRange(newlyAdded);
                    }

                    // A fresh batch unlock is used just to build and read the preview tree.
                    IEdmBatchUnlock batchUnlock = (IEdmBatchUnlock)pdm.Vault.CreateUtility(UtilityBatchUnlock);
                    // Existing and new files form one selection, so their references appear in one
                    // tree.
                    List<EdmSelItem> selectedItems = new List<EdmSelItem>();
                    selectedItems.AddRange(informList.AlreadyAvailableFiles);
                    selectedItems.AddRange(informList.NewlyAdded);
                    EdmSelItem[] selections = selectedItems.ToArray();
                    // Adding selections as Input:
                    batchUnlock.AddSelection(pdm.Vault as EdmVault5, ref selections);

                    EdmUnlockOpCallbackImpl cb = new EdmUnlockOpCallbackImpl();

                    // Set the comment field:
                    batchUnlock.Comment = _uploads[0].Comment;
                    // Builds the tree with the confirm flags; UnlockFiles is never called here.
                    // The comment set just above comes from the first upload, so an empty upload
                    // list throws there, and the general handler reports that.
                    batchUnlock.CreateTree(0, UnlockFlagsConfirm, cb);
                    
                    object[] refItems;
                    (batchUnlock as IEdmRefItemContainer).GetItems(RefItemsForTree, out refItems);
                    // No items leaves the models empty, so the staged files are deleted at the
                    // end.
                    if (refItems != null && 0 < refItems.Length)
                    {
                        OutData outputData = new OutData() { 
                            hasBlockingWarning = false,
                            hasWarningOrError = false
                        };
                        // Each top-level item becomes a root model; its drawings are appended to
                        // the list before it, so each root follows its drawings.
                        foreach (IEdmRefItem refItem in refItems)
                        {
                            // Core element (model at index 0, followed by its children, and then drawings):
                            FileListModel refTree = new FileListModel(pdm);
                            refTree.IsRootModel = true;
                            // A root with a circular reference still gets its own model and its
                            // drawings, but no children.
                            if (EdmResultErrorCodes_e.E_EDM_CIRCULAR_XREF != CreateEdmRefItemToModel(pdm, refItem, ref refTree, ref outputData, informList))
                            {                                
                                GetChildRefItems(pdm, refItem, ref refTree, ref outputData, informList);
                            }                            

                            // Include the drawings of each file:
                            object[] childRef;
                            // Root drawings are always added here, whatever IncludeDrawings says.
                            refItem.GetRefs(RefTypeDrawings, out childRef);
                            foreach (IEdmRefItem childItem in childRef)
                            {
                                FileListModel refDrawingTree = new FileListModel(pdm);
                                // The true argument makes the drawing a SubParent model.
                                CreateEdmRefItemToModel(pdm, childItem, ref refDrawingTree, ref outputData, informList, true);

                                // The drawings of files should be added separately at the head of the list:
                                upFolderRefsData.models.Add(refDrawingTree);
                            }
                            
                            // Add the tree to the main model list:
                            upFolderRefsData.models.Add(refTree);
                        }

                        // Sorted in natural name order only when there are at least two models and
                        // none is a SubParent; drawings are SubParent models, so any drawing keeps
                        // the insertion order.
                        if (1 < upFolderRefsData.models.Count)
                        {
                            FileListModel subParent = upFolderRefsData.models.Find(f => f.Type == FileModelType.SubParent);
                            if (subParent == null)
                            {
                                upFolderRefsData.models.Sort(AlphanumComparatorFast);
                            }
                        }
                        // Copies the flags gathered over all roots back to the caller.
                        upFolderRefsData.hasBlockingWarning = outputData.hasBlockingWarning;
                        upFolderRefsData.hasWarningOrError = outputData.hasWarningOrError;
                    }
                }
            }
            catch (COMException e)
            {
                // A vault COM error marks the operation failed with a localized message; without
                // IEdmVault11 the error flags are left as they are.
                IEdmVault11 vault = pdm.Vault as IEdmVault11;
                if (vault != null)
                {
                    IEdmVaultInternal vaultInternal = pdm.Vault as IEdmVaultInternal;
                    string msg = PDMUtility.GetPDMErrorMessage(
                        vault.GetErrorName(e.ErrorCode),
                        vaultInternal.IntGetLocalizedErrorMessage((int)Localization.LocalizationManager.PDMLanguageCode, e.ErrorCode)
                    );
                    upFolderRefsData.errorInOperation = true;
                    upFolderRefsData.errorString = msg;
                }
            }
            catch (Exception e)
            {
                // Any other exception, such as a path that Substring cannot split, is reported
                // with its raw message.
                upFolderRefsData.errorInOperation = true;
                upFolderRefsData.errorString = e.Message;
            }

            
            // Cleanup runs even after an error, because folders may already have been created.
            // Example: an upload error after folders were created leaves NewlyAdded empty, but the
            // non-empty folder list still triggers the delete.
            if (0 < foldersToDelete.Count || 0 < informList.NewlyAdded.Count)
            {
                // Remove files selected for upload:
                IEdmBatchDelete batchdel = (IEdmBatchDelete)pdm.Vault.CreateUtility(UtilityBatchDelete);
                foreach (EdmSelItem newAddedItem in informList.NewlyAdded)
                {
                    // Each newly added file is removed by its document and folder ID.
                    batchdel.AddFileByID(newAddedItem.mlDocID, newAddedItem.mlProjID);
                }
            
                // Remove the folders created for the confirmation:
                foreach (DeleteParam del in foldersToDelete)
                {
                    // Folders are removed by local path.
                    batchdel.AddFolder(del.ItemPath);
                }
                // prepare deletion:
                batchdel.ComputePermissions(true, null);
                // commit deletion:
                batchdel.CommitDelete(0, null);
            }           

            // Remove locations on disk:
            if (upFolderRefsData.models.Count <= 0)
            {
                // Staged files are removed only when no model was produced; otherwise they stay in
                // the staging folder.
                foreach (UploadParam u in _uploads)
                {
                    string uploadedFile = Path.Combine(localUploadPath, u.FileName);
                    if (IsInsideFolder(localUploadPath, uploadedFile) && File.Exists(uploadedFile))
                    {
                        File.Delete(uploadedFile);
                    }
                }
            }
        }

        /// <summary>
        /// Commits every queued add in one call and turns each file the commit reports as added
        /// into a selection for the later check-in. Each added file's ID is written to the first
        /// upload whose FileName equals the added file's name ignoring case. With duplicate names
        /// in different folders, that first upload receives each such ID in turn, so it ends with
        /// the last one.
        /// </summary>
        private static void AddFiles(IEdmBatchAdd2 batchAdd, ref List<EdmSelItem> selectedItems, ref UploadParam[] uploadParams)
        {
            // Filled by CommitAdd; a null array after the commit means nothing is selected and no
            // IDs are recorded.
            EdmFileInfo[] parcialAddFilesSuccessInfo = null;
            // Perform callback in order to not handle errors
            EdmCallBack6Impl cb6 = new EdmCallBack6Impl();
            // Commit flags and a callback are passed; the array returned through ref lists the
            // files that were added.
            batchAdd.CommitAdd(0, ref parcialAddFilesSuccessInfo, AddCommitIgnoreErrors, cb6);
            if (parcialAddFilesSuccessInfo != null)
            {
                // store added files for later check-in:
                foreach (EdmFileInfo addedFile in parcialAddFilesSuccessInfo)
                {
                    EdmSelItem item = new EdmSelItem()
                    {
                        mlDocID = addedFile.mlFileID,
                        mlProjID = addedFile.mlFolderID
                    };
                    // The selection uses the added file's ID and its folder ID, just as existing
                    // files are selected.
                    selectedItems.Add(item);

                    // store the FileID for converting drawing files later on:
                    string fileName = Path.GetFileName(addedFile.mbsPath);
                    foreach (UploadParam u in uploadParams)
                    {
                        // Matched by bare name, since the commit reports full paths.
                        if (String.Compare(u.FileName, fileName, true) == 0)
                        {
                            u.FileIDAfterUpload = addedFile.mlFileID;
                            break;
                        }
                    }
                }
            }
        }

        // Convert native item type into the model type:
        private static FileModelType GetModelType(int  itemType)
        {
            // Default for every item-type value not matched below.
            FileModelType edmType = FileModelType.File;
            switch (itemType)
            {
                case ItemTypeToolbox:
                    {
                        edmType = FileModelType.ToolboxPart;
                        break;
                    }
                case ItemTypeInternalComponent:
                    {
                        edmType = FileModelType.InternalComponent;
                        break;
                    }
                case ItemTypeCutList:
                    {
                        edmType = FileModelType.CutListItem;
                        break;
                    }
            }
            return edmType;
        }

        /// <summary>
        /// Reads the result and lock properties of one reference item and sets the model's lock
        /// fields, status text and status level. Later checks overwrite earlier ones: lock checks
        /// give Information, listed non-zero result codes give Warning, the blocking flag or a
        /// circular reference gives BlockingWarning, and a locked file missing from the upload
        /// gives Warning unless blocked. Missing get-latest rights on a file that is not new give
        /// HashingWarning. It also raises the OutData flags and returns the item's result code.
        /// </summary>
        internal static EPDM.Interop.EPDMResultCode.EdmResultErrorCodes_e GetAndSetModelStatusType(
            PDM pdm, 
            IEdmRefItem refItem, 
            ref FileListModel outModel, 
            ref OutData outData, 
            ref InData dataUsed)
        {
            object foundResult;
            refItem.GetProperty(RefPropResult, out foundResult);
            object foundResultMessage;
            refItem.GetProperty(RefPropResultMessage, out foundResultMessage);
            object foundHasErrorBlock;
            refItem.GetProperty(RefPropBlockingError, out foundHasErrorBlock);
            object foundLockedOnComputer;
            refItem.GetProperty(RefPropLockedOnComputer, out foundLockedOnComputer);
            object foundLocalVersionNo;
            refItem.GetProperty(RefPropLocalVersion, out foundLocalVersionNo);
            object foundCheckedOutByUsername;
            refItem.GetProperty(RefPropCheckedOutBy, out foundCheckedOutByUsername);


            if (outModel.IsDrawing)
            {
               // Invalidates cache now that we have read the properties ...
                IEdmVaultInternal vaultInternal = pdm.Vault as IEdmVaultInternal;
                if (null != vaultInternal)
                {
                    object foundName;
                    refItem.GetProperty(RefPropPath, out foundName);
                    // The model's Name is set by CreateEdmRefItemToModel before this call, so the
                    // cache key is the item's folder path, a backslash and the file name.
                    string nameToClear = foundName.ToString() + "\\" + outModel.Name;
                    vaultInternal.IntRemoveFileFromSWCache(nameToClear);
                }
            }

            EPDM.Interop.EPDMResultCode.EdmResultErrorCodes_e RefResult =
                (EPDM.Interop.EPDMResultCode.EdmResultErrorCodes_e)foundResult;
            // Starts from no status; each block below may overwrite it.
            outModel.FileStatus = StatusType.Nothing;
            string checkedOutFromMachine = foundLockedOnComputer.ToString();
            string machineName = System.Web.HttpContext.Current.Server.MachineName;
            IEdmUser7 user = pdm.User;
            outModel.LockedBy = foundCheckedOutByUsername.ToString();
            outModel.LockedByMe = outModel.IsLockedByMe(user.Name);
            outModel.CanUndoOrCheckInForOtherUser = user.HasSysRightEx(SysPermUndoOrCheckInForOthers);
            // LockedBy is the name of the user who checked the file out, empty when nobody did;
            // Locked follows from it.
            outModel.Locked = outModel.LockedBy.Length > 0;

            // Not checked out while having a version. For uploads, Version is at least 1 by this
            // point, so any file in an upload tree that is not checked out gets this message.
            if ((foundCheckedOutByUsername.ToString().Length == 0) && (outModel.Version > 0))
            {
                outModel.StatusString = Localization.LocalizationManager.GetLocalizedString("Errors.File.CannotBeCheckedInBecauseItAlreadyIs");
                outModel.FileStatus = StatusType.Information;
            }
            else if (0 != string.Compare(foundCheckedOutByUsername.ToString(), user.Name, true))
            {
                outModel.StatusString = Localization.LocalizationManager.GetLocalizedString("Errors.File.IsCheckedOutByAnotherUser");
                outModel.FileStatus = StatusType.Information;
            }
            else if (checkedOutFromMachine != machineName)
            {
                outModel.StatusString = Localization.LocalizationManager.GetLocalizedString("Errors.File.IsCheckedOutOnAnotherComputer");
                outModel.FileStatus = StatusType.Information;
            }
            // Error or outstanding issue with the reference item result ..
            if (0 != (int)foundResult)
            {
                // Only these result codes become a Warning carrying the vault's own message; other
                // non-zero codes keep the status set above.
                if (EPDM.Interop.EPDMResultCode.EdmResultErrorCodes_e.E_EDM_FILE_NOT_FOUND == RefResult ||
                EPDM.Interop.EPDMResultCode.EdmResultErrorCodes_e.E_EDM_FILE_NAME_NOT_GLOBALLY_UNIQUE == RefResult ||
                EPDM.Interop.EPDMResultCode.EdmResultErrorCodes_e.E_EDM_FILE_NOT_REGENERATED == RefResult ||
                EPDM.Interop.EPDMResultCode.EdmResultErrorCodes_e.E_EDM_TOOLBOX_FILE_LOCATED_IN_NONTOOLBOX_FOLDER == RefResult ||
                EPDM.Interop.EPDMResultCode.EdmResultErrorCodes_e.E_EDM_FILE_NOT_LOCKED_BY_YOU == RefResult ||
                EPDM.Interop.EPDMResultCode.EdmResultErrorCodes_e.E_EDM_LOCKED_ON_OTHER_COMPUTER == RefResult ||
                EPDM.Interop.EPDMResultCode.EdmResultErrorCodes_e.E_EDM_LOCKED_IN_OTHER_FOLDER == RefResult ||
                EPDM.Interop.EPDMResultCode.EdmResultErrorCodes_e.E_EDM_SWDRW_SETTO_USE_INDEPENDENT_REV_TABLE == RefResult ||
                EPDM.Interop.EPDMResultCode.EdmResultErrorCodes_e.E_EDM_LOCKED_BY_ANOTHER_USER == RefResult)
                {
                    outModel.StatusString = foundResultMessage.ToString();
                    outModel.FileStatus = StatusType.Warning;
                }
            }
            

            // A toolbox file outside a toolbox folder is shown as a toolbox part, whatever its
            // item type.
            if (EPDM.Interop.EPDMResultCode.EdmResultErrorCodes_e.E_EDM_TOOLBOX_FILE_LOCATED_IN_NONTOOLBOX_FOLDER ==
                RefResult)
            {
                outModel.Type = FileModelType.ToolboxPart;
            }
            // Blocking error flag ..
            if (!outData.hasBlockingWarning)
            {
                // Unboxes the flag as a bool, which raises the sticky flag for the whole tree.
                outData.hasBlockingWarning = (bool)foundHasErrorBlock;
            }

            // A blocking flag or a circular reference overrides any earlier status with
            // BlockingWarning and the vault's message.
            if ((bool)foundHasErrorBlock || EPDM.Interop.EPDMResultCode.EdmResultErrorCodes_e.E_EDM_CIRCULAR_XREF == RefResult)
            {
                outModel.StatusString = foundResultMessage.ToString();
                outModel.FileStatus = StatusType.BlockingWarning;
            }
            if (!((bool)foundHasErrorBlock))
            {
                // Plain files and sub-parents that are locked, by this user or by another when the
                // user may check in for others, get a warning when their name is not among the
                // uploaded files.
                if (outModel.Type == FileModelType.File || outModel.Type == FileModelType.SubParent)
                {
                    // Add this for Found-But-Not-Uploaded event here ...
                    if (outModel.Locked)
                    {
                        if (outModel.LockedByMe || (!outModel.LockedByMe && outModel.CanUndoOrCheckInForOtherUser))
                        {
                            string modelName = outModel.Name;
                            // Compared by bare name ignoring case, so a file with the same name in
                            // another folder counts as uploaded.
                            if (null == dataUsed.FilesToUpload.Find(f => String.Compare(f, modelName, true) == 0))
                            {
                                outModel.StatusString = Localization.LocalizationManager.GetLocalizedString("Warnings.FileNotFoundInLocalFolder");
                                outModel.FileStatus = StatusType.Warning;
                            }
                        }
                    }
                }
            }

            // No warning or error set, yet ???
            if (!outData.hasWarningOrError)
            {
                outData.hasWarningOrError = 0 != (int)outModel.FileStatus;
            }

            // New files skip the rights check; CreateEdmRefItemToModel sets NewlyAdded before
            // calling this method.
            if (!outModel.NewlyAdded)
            {
                if (outModel.Type == FileModelType.File ||
                outModel.Type == FileModelType.SubParent ||
                outModel.Type == FileModelType.ToolboxPart)
                {
                    object foundCanSeeThis;
                    refItem.GetProperty(RefPropCanGetLatest, out foundCanSeeThis);
                    outModel.CanSeeThisFile = (bool)foundCanSeeThis;
                }

                // HashingWarning also keeps the model out of the OutData counts, as AddForCount
                // skips it.
                if (!outModel.CanSeeThisFile && RefResult == EPDM.Interop.EPDMResultCode.EdmResultErrorCodes_e.E_EDM_PERMISSION_DENIED)
                {
                    outModel.StatusString = Localization.LocalizationManager.GetLocalizedString("Warnings.NoRightsToGetLatest");
                    outModel.FileStatus = StatusType.HashingWarning;
                }
            }

            return RefResult;
        }        

        /// <summary>
        /// During uploads, marks a model CheckIn when its document ID is among the files already in
        /// the vault, otherwise Add when it is among the files just added, otherwise None.
        /// Downloads leave the action untouched. The model's Id must be set before this is called.
        /// </summary>
        internal static void SetFileUploadAction(ref FileListModel model, InData dataUsed)
        {
            if (dataUsed.Operation == InData.OperationType.Upload)
            {
                model.uploadAction = UploadAction.None;
                int modelID = model.Id;
                int foundIndex = dataUsed.AlreadyAvailableFiles.FindIndex(m => m.mlDocID == modelID);
                if (-1 != foundIndex)
                {
                    model.uploadAction = UploadAction.CheckIn;
                    return;
                }
                foundIndex = dataUsed.NewlyAdded.FindIndex(m => m.mlDocID == modelID);
                if (-1 != foundIndex)
                {
                    model.uploadAction = UploadAction.Add;
                    return;
                }
            }
        }

        /// <summary>
        /// Builds the display path for a model. The item's folder path is split on backslashes, and
        /// from the first prefix that is a key of NewlyCreatedPaths onward, every segment is
        /// wrapped in bold tags. The result is then cut to start at the upload folder, or at the
        /// vault name when that folder does not occur, and prefixed with '...'. Example: root
        /// D:\PDM\Vault, upload folder Projects, and path D:\PDM\Vault\Projects\New where New was
        /// created give ...\Projects\&lt;b&gt;New&lt;/b&gt;.
        /// </summary>
        internal static void SetFilePath(PDM pdm, IEdmRefItem refItem, ref FileListModel model, InData dataUsed)
        {
            #region Set Path
            object foundPath;
            refItem.GetProperty(RefPropPath, out foundPath);
            // Set up CutListItem path correctly ...
            string sPath = foundPath.ToString();
            if (sPath != null && sPath.Length > 0)
            {
                // Once a prefix matches a created folder, every later segment is bold too, because
                // the flag is never reset.
                string[] pathSegments = foundPath.ToString().Split('\\');
                string fpath = "";
                bool foundDirAdded = false;
                for (int n = 0; n < pathSegments.Length; ++n)
                {
                    //Tag with <b> in case of an added path:
                    string target = fpath + pathSegments[n];
                    if (!foundDirAdded)
                    {
                        // Before the first match, fpath holds plain segments and separators, so
                        // target is the raw path prefix that is compared with the created folders'
                        // local paths.
                        foundDirAdded = dataUsed.NewlyCreatedPaths.ContainsKey(target);
                    }
                    fpath += foundDirAdded ? "<b>" + pathSegments[n] + "</b>" : pathSegments[n];
                    fpath += n < pathSegments.Length - 1 ? "\\" : "";
                }
                             
                string vaultName = pdm.Vault.Name;

                string uploadFolder = dataUsed.RelativeUploadFolder.CompareTo("") != 0 ? dataUsed.RelativeUploadFolder : pdm.Vault.Name;
                // When the upload folder's name does not occur in the path, the display starts at
                // the vault name instead. Example: D:\PDM\Vault\Other with upload folder Projects
                // shows ...\Vault\Other.
                if (-1 == fpath.IndexOf(uploadFolder))
                {
                    sPath = vaultName;
                }
                else
                {
                    sPath = (dataUsed.RelativeUploadFolder.CompareTo("") != 0 ? dataUsed.RelativeUploadFolder : pdm.Vault.Name);
                }

                // Turns D:\PDM\Vault\Folder2\Folder3 into \Folder2\Folder3
                string rootPath = pdm.Vault.RootFolderPath.Substring(0, pdm.Vault.RootFolderPath.Length - vaultName.Length);
                // Keeps the separator before the vault name: for root D:\PDM\Vault, rootPath is
                // D:\PDM\ and the cut leaves \Vault\Projects\...
                fpath = fpath.Substring(rootPath.Length - 1);

                // Turns \Folder2\Folder3 into \Folder3
                string diffToRootPath = fpath.Substring(0, fpath.IndexOf(sPath));
                // Cuts everything before the first occurrence of sPath but keeps the separator
                // before it, so \Vault\Projects\New becomes \Projects\New.
                fpath = fpath.Substring(diffToRootPath.Length - 1);

                // Set what needs to be grayed out (html)
                model.Path = "..." + fpath;// + let "..." appear in grey.
            }
            #endregion
        }

        /// <summary>
        /// Returns the ref item ID for a reference model item.
        /// </summary>
        /// <param name="refItem"></param>
        /// <returns></returns>
        static public int GetRefModelId(IEdmRefItem refItem)
        {
            object foundId;
            refItem.GetProperty(RefPropId, out foundId);
            // The property's text is encoded as UTF-32, and the first four bytes are read as an
            // unsigned number, which on a little-endian machine is the code point of the first
            // character; for the text "A" that gives 65.
            byte[] data = Encoding.UTF32.GetBytes(foundId.ToString());
            return (int)BitConverter.ToUInt32(data, 0);
        }

        /// <summary>
        /// Creates a new model element for each file referenced by the reference item,
        /// together with its references and drawings.
        /// </summary>
        /// <param name="pdm"></param>
        /// <param name="refItem"></param>
        /// <param name="outData"></param>
        /// <param name="dataUsed"></param>
        /// <param name="outModels"></param>
        static public void CheckReferencesAndCreateNewModel(PDM pdm, 
            IEdmRefItem refItem, ref OutData outData, InData dataUsed, ref List<FileListModel> outModels)
        {
            // Enumerate children to this reference item into references-to-the-reference-item.
            object[] foundChildren;
            // Each direct file reference becomes its own top-level model; references filtered out
            // by the download rules, or reporting a circular reference, produce no model.
            refItem.GetRefs(RefTypeFiles, out foundChildren);

            foreach (IEdmRefItem childItem in foundChildren)
            {
                FileListModel refTree = new FileListModel(pdm);
                // Placeholder only; CreateEdmRefItemToModel replaces it with the item's ID.
                refTree.Id = -1;
                EdmResultErrorCodes_e retval = CreateEdmRefItemToModel(pdm, childItem, ref refTree, ref outData, dataUsed);
                // Skipped or circular references are dropped without walking their children.
                if (EdmResultErrorCodes_e.E_EDM_CIRCULAR_XREF != retval &&
                    EdmResultErrorCodes_e.E_EDM_INVALID_FILE_ID != retval &&
                    EdmResultErrorCodes_e.E_EDM_CONDITIONS_NOT_MET != retval)
                {
                    GetChildRefItems(pdm, childItem, ref refTree, ref outData, dataUsed);

                    // Include the drawings of each file:
                    if (dataUsed.IncludeDrawings)
                    {
                        object[] childRef;
                        childItem.GetRefs(RefTypeDrawings, out childRef);
                        foreach (IEdmRefItem drawingItem in childRef)
                        {
                            FileListModel refDrawingTree = new FileListModel(pdm);
                            EdmResultErrorCodes_e drawingRetVal = CreateEdmRefItemToModel(pdm, drawingItem, ref refDrawingTree, ref outData, dataUsed, true);
                            if (EdmResultErrorCodes_e.E_EDM_CIRCULAR_XREF != drawingRetVal &&
                                EdmResultErrorCodes_e.E_EDM_INVALID_FILE_ID != drawingRetVal &&
                                EdmResultErrorCodes_e.E_EDM_CONDITIONS_NOT_MET != drawingRetVal)
                            {
                                // Drawings that are filtered out or circular are dropped; the
                                // others become SubParent references of the file.
                                refTree.References.Add(refDrawingTree);
                            }
                        }
                    }
                    outModels.Add(refTree);
                    // Natural-name sort only when there are at least two references and none is a
                    // SubParent, so a file with drawings keeps the insertion order.
                    if (1 < refTree.References.Count)
                    {
                        FileListModel subParent = refTree.References.Find(f => f.Type == FileModelType.SubParent);
                        if (subParent == null)
                        {
                            refTree.References.Sort(AlphanumComparatorFast);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills one FileListModel from a reference item and counts it in OutData. During downloads
        /// with simulation or subfolders off, it first filters: .cwr files outside the roots return
        /// E_EDM_INVALID_FILE_ID, and items outside the allowed paths return
        /// E_EDM_CONDITIONS_NOT_MET. A skipped model has only its ID set. Otherwise it returns the
        /// item's result code from GetAndSetModelStatusType. A subParent value of true forces the
        /// SubParent type.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
        static public EPDM.Interop.EPDMResultCode.EdmResultErrorCodes_e CreateEdmRefItemToModel(PDM pdm, 
            IEdmRefItem refItem, ref FileListModel outModel, ref OutData outData, InData dataUsed, bool subParent = false)
        {
            // Maintain file-only reference results:
            object foundPath;
            bool shouldSkip = false;
            object foundNameAndExtension;
            refItem.GetProperty(RefPropName, out foundNameAndExtension);
            refItem.GetProperty(RefPropPath, out foundPath);
            object identifiedType;
            refItem.GetProperty(RefPropItemType, out identifiedType);
            outModel.Id = GetRefModelId(refItem);

            // Fetch file type:
            FileModelType fileType = GetModelType((int)identifiedType);
            // When we perform download, we need to not cache special file types ..
            if (dataUsed.Operation == InData.OperationType.Download)
            {
                // The filters run only when at least one of the two options is off, and they never
                // filter internal components or cut-list items.
                if (!dataUsed.IncludeSimulation || !dataUsed.IncludeSubfolders)
                {
                    if ((FileModelType.InternalComponent != fileType) &&
                    (FileModelType.CutListItem != fileType))
                    {
                        string extension = Path.GetExtension(foundNameAndExtension.ToString());
                        extension.ToLower();
                        int parFolderId = 0;
                        // If the folder lookup throws or yields no folder, the exception is
                        // swallowed and the parent ID stays 0.
                        try
                        {
                            IEdmFolder5 parfolder = pdm.Vault.GetFolderFromPath(foundPath.ToString());
                            parFolderId = parfolder.ID;
                        }
                        catch (Exception)
                        {
                            //nothing
                        }
                        int modelId = outModel.Id;

                        // We use inclSim along with roots to identify if a cwr is part of an external reference, and thus should be included in resulting tree ..
                        shouldSkip = !dataUsed.Roots.Exists(r => r == parFolderId || r == modelId) &&
                        (!dataUsed.IncludeSimulation) && 0 == String.Compare(".cwr", extension, true);

                        // The allowed-path filter applies only to items the .cwr rule kept, only
                        // without subfolders, and only when some allowed path is listed.
                        if (!shouldSkip && !dataUsed.IncludeSubfolders && 0 < dataUsed.AllowedPaths.Count)
                        {
                            bool allow = false;
                            bool pathProcessed = false;

                            // The first allowed path contained in the item path decides:
                            dataUsed.AllowedPaths.ForEach(ap =>
                            {
                                // Contains is a case-sensitive substring test, while the equality
                                // test after it ignores case. Example: for allowed path C:\V\A, an
                                // item in C:\V\A\B contains it but is not equal, so it is skipped;
                                // an item in C:\V\A itself is kept.
                                if (!pathProcessed && foundPath.ToString().Contains(ap))
                                {
                                    pathProcessed = true;
                                    allow = 0 == String.Compare(ap, foundPath.ToString(), true);
                                }
                            });
                            // No allowed path occurs in the item's path, so the item is kept.
                            if (!pathProcessed)
                            {
                                allow = true;
                            }

                            // No allowed means we're not in the current working directory, and should definitely not be included in the retrieved PDM tree ..
                            shouldSkip = !allow;
                            if (shouldSkip)
                            {
                                // This code marks the allowed-path skip; callers drop the item on
                                // it.
                                return EPDM.Interop.EPDMResultCode.EdmResultErrorCodes_e.E_EDM_CONDITIONS_NOT_MET;
                            }
                        }
                    }
                }
            }
            // Reached only when the .cwr rule skipped the item.
            if (shouldSkip)
            {
                return EPDM.Interop.EPDMResultCode.EdmResultErrorCodes_e.E_EDM_INVALID_FILE_ID;
            }

            object foundVersionNo;
            refItem.GetProperty(RefPropVersion, out foundVersionNo);
            object foundLocalVersionNo;
            refItem.GetProperty(RefPropLocalVersion, out foundLocalVersionNo);
            object foundLatestVersionNo;
            refItem.GetProperty(RefPropLatestVersion, out foundLatestVersionNo);
            object foundCheckedOutByUsername;
            refItem.GetProperty(RefPropCheckedOutBy, out foundCheckedOutByUsername);
            object foundState;
            refItem.GetProperty(RefPropState, out foundState);

            // Uses the ID set above to choose CheckIn or Add during uploads.
            SetFileUploadAction(ref outModel, dataUsed);

            // File name and extension:
            outModel.Name = foundNameAndExtension.ToString();
            // Version map:
            outModel.modelType = dataUsed.Operation == InData.OperationType.Download ? ModelType.DownloadTreeItem : ModelType.UpdateTreeItem;
            // Downloads show the referenced version; uploads show the local version, or 1 when
            // none is local. Example: local version 0 gives 1, and local version 4 gives 4.
            outModel.Version = outModel.modelType == ModelType.DownloadTreeItem ? (int)foundVersionNo :
                ((int)foundLocalVersionNo > 0 ? (int)foundLocalVersionNo : 1);
            outModel.LatestVersion = (int)foundLatestVersionNo;
            // The check-out name is kept only when some version exists locally.
            outModel.CheckedOutBy = (int)foundLocalVersionNo > 0 ? foundCheckedOutByUsername.ToString() : "";
            // Avoids all instances where the version used causes issues ..
            if (dataUsed.Operation == InData.OperationType.Upload)
            {
                // During uploads of a checked-out file that has a workflow state, both numbers
                // show the version the check-in will create: a latest version of 3 becomes 4, and
                // Version becomes 4 as well.
                if (outModel.CheckedOutBy.Length > 0 && (foundState.ToString().Length > 0))
                {
                    /* First condition is a more specialised condition, while the second one is a bit more naive ..
                     * User needs to upload/update data
                     * User needs to have checked out the file
                     * User has checked in the file (not working on it), hence the state indicates this isntance ..
                     * 2.) User needs to update or upload data
                     * 3.) User needs to have checked out the file
                     * 4.) User is currently checking in the file (i.e., is working on it) and state indicates the new version should be used instead ..
                     */
                    outModel.LatestVersion += 1;
                    outModel.Version = outModel.LatestVersion;
                }
            }

            // Get Path and grey out as needed ..
            SetFilePath(pdm, refItem, ref outModel, dataUsed);

            // CutListItems will never use sub-parent as type even if it has references inside it.
            outModel.Type = subParent ? FileModelType.SubParent : fileType;
            // Only files and sub-parents can be NewlyAdded. Find returns a default selection with
            // ID 0 when nothing matches, so the ID comparison separates a real match from that
            // default.
            if (outModel.Type == FileModelType.File || outModel.Type == FileModelType.SubParent)
            {
                int idToFind = outModel.Id;
                EdmSelItem selFound = dataUsed.NewlyAdded.Find(item => item.mlDocID == idToFind);
                if (selFound.mlDocID == idToFind)
                {
                    outModel.NewlyAdded = true;
                }
            }
            // Set this value if file is in some state (checked in to a workflow, etc.) ..
            if (foundState.ToString().Length > 0)
            {
                outModel.State = new FileState();
                outModel.State.Name = foundState.ToString();
            }
            // Plain files whose name is in the size map take the reported upload size; the lookup
            // is by bare name, so files with the same name share one size. Every other model reads
            // the vault's size property.
            if (outModel.Type == FileModelType.File && dataUsed.SizeMap.ContainsKey(foundNameAndExtension.ToString()))
            {
                outModel.Size = dataUsed.SizeMap[foundNameAndExtension.ToString()];
            }
            else
            {
                // Retrieves file size appropriately.
                object foundSizeInBytesRaw;
                refItem.GetProperty(RefPropSizeInBytes, out foundSizeInBytesRaw);
                // Converted to a 64-bit size whatever numeric type the property returns.
                outModel.Size = Convert.ToInt64(foundSizeInBytesRaw);
            }

            



            #region CutListItem Extra Data
            // The internal interface provides the extra properties; when the item does not
            // implement it, the model gets Weldment and not shared.
            IEdmRefItemInternal intRefItem = refItem as IEdmRefItemInternal;
            object internalValue = null;
            if (null != intRefItem)
            {
                if (outModel.Type == FileModelType.CutListItem)
                {
                    intRefItem.GetPropertyInternal(InternalPropCutListType, out internalValue);
                    // A missing value counts as 0 and so falls back to Weldment.
                    switch (null != internalValue ? Convert.ToInt32(internalValue) : 0)
                    {
                        case CutListSolidBody:
                            outModel.CutListType = CutListType.SolidBody;
                            break;
                        case CutListSheetmetal:
                            outModel.CutListType = CutListType.Sheetmetal;
                            break;
                        default:
                            outModel.CutListType = CutListType.Weldment;
                            break;
                    }
                }
                else
                {
                    intRefItem.GetPropertyInternal(InternalPropIsShared, out internalValue);
                    // Any non-zero value means shared; a missing value means not shared.
                    outModel.IsShared = null != internalValue ? Convert.ToInt32(internalValue) != 0 : false;
                }
            }
            else
            {
                // Default needs to be set to weldment ..
                outModel.CutListType = CutListType.Weldment;
                outModel.IsShared = false;
            }
            #endregion

            // sets errors and warnings for model ..
            EPDM.Interop.EPDMResultCode.EdmResultErrorCodes_e retVal = GetAndSetModelStatusType(
                pdm, refItem, ref outModel, ref outData, ref dataUsed);

            // Cut-list items and internal components never count toward the per-extension totals.
            if (outModel.Type == FileModelType.File || outModel.Type == FileModelType.SubParent || outModel.Type == FileModelType.ToolboxPart)
            {
                outData.AddForCount(outModel);
            }

            return retVal;
        }

        // Algorithm curtesy of the StrNatCmp routine:
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
        private static int AlphanumComparatorFast(FileListModel x, FileListModel y)
        {
            // Natural sort. Names are split into runs of digits and runs of non-digits and
            // compared run by run: digit runs by numeric value, other runs with culture-sensitive
            // string comparison. Example: for Part2 and Part10, 'Part' equals 'Part', then 2 < 10,
            // so Part2 sorts first. A null name on either side counts as equal.
            if (x.Name == null || y.Name == null)
            {
                return 0;
            }
            string s1 = x.Name;
            string s2 = y.Name;
            int len1 = s1.Length;
            int len2 = s2.Length;
            int marker1 = 0;
            int marker2 = 0;
            while (marker1 < len1 && marker2 < len2)
            {
                char ch1 = s1[marker1];
                char ch2 = s2[marker2];
                // Each pass collects the next run from both names into fresh buffers sized to the
                // whole name.
                char[] space1 = new char[len1];
                int loc1 = 0;
                char[] space2 = new char[len2];
                int loc2 = 0;
                // A run continues while each character is a digit exactly when the run's first
                // character is one, so 'ab12' splits into 'ab' and '12'.
                do
                {
                    space1[loc1++] = ch1;
                    marker1++;
                    if (marker1 >= len1) break;
                    ch1 = s1[marker1];
                }
                while (char.IsDigit(ch1) == char.IsDigit(space1[0]));
                do
                {
                    space2[loc2++] = ch2;
                    marker2++;
                    if (marker2 >= len2) break;
                    ch2 = s2[marker2];
                }
                while (char.IsDigit(ch2) == char.IsDigit(space2[0]));
                string chunk1 = new string(space1);
                string chunk2 = new string(space2);
                int result;
                // Both runs are numeric, so they are compared as numbers; 007 equals 7, and the
                // next run or the length decides.
                if (char.IsDigit(space1[0]) && char.IsDigit(space2[0]))
                {
                    // BigInteger takes digit runs of any length.
                    System.Numerics.BigInteger thisNumericChunk = System.Numerics.BigInteger.Parse(chunk1);
                    System.Numerics.BigInteger thatNumericChunk = System.Numerics.BigInteger.Parse(chunk2);
                    result = thisNumericChunk.CompareTo(thatNumericChunk);
                }
                else
                {
                    // At least one run is not numeric, so the runs are compared as text.
                    result = chunk1.CompareTo(chunk2);
                }
                if (result != 0)
                {
                    return result;
                }
            }
            // All runs matched up to the end of one name, so the shorter name sorts first.
            // Examples: Part before Part1, and 7 before 007.
            return len1 - len2;
        }

        // Search for referenced supplied children to the CWA parent item that should be added to the tree.
        public static void GetChildRefItems(PDM pdm, IEdmRefItem refItem, ref FileListModel parentModel, ref OutData outData, InData dataUsed, 
            List<KeyValuePair<int, int>> refsList = null)
        {
            // Depth-first walk. Each direct file reference becomes a child model, is walked in
            // turn, and has its drawings added beside it in the parent when IncludeDrawings is
            // set. refsList holds (child ID, parent ID) pairs met on the walk; meeting a pair
            // again adds the child one more time and ends this parent's loop, which stops
            // recursion through a cycle.
            try
            {
                object[] childItems;
                refItem.GetRefs(RefTypeFiles, out childItems);

                foreach (IEdmRefItem childItem in childItems)
                {
                    // The cycle list starts fresh below each root or drawing, so the same pair may
                    // appear under different roots, and below a parent that was given none.
                    if (refsList == null || parentModel.IsRootModel || parentModel.IsDrawing)
                    {
                        refsList = new List<KeyValuePair<int, int>>();
                    }

                    FileListModel refTree = new FileListModel(pdm);
                    // Only the models created in ConfirmUploadFolder are roots; every child here
                    // is not.
                    refTree.IsRootModel = false;
                    EdmResultErrorCodes_e retval = CreateEdmRefItemToModel(pdm, childItem, ref refTree, ref outData, dataUsed);
                    // Skipped or circular children are dropped without recording a pair.
                    if (
                        EdmResultErrorCodes_e.E_EDM_CIRCULAR_XREF != retval &&
                        EdmResultErrorCodes_e.E_EDM_INVALID_FILE_ID != retval &&
                        EdmResultErrorCodes_e.E_EDM_CONDITIONS_NOT_MET != retval
                        )
                    {
                        // The pair is built from IDs that CreateEdmRefItemToModel has just set.
                        KeyValuePair<int, int> refsPair = new KeyValuePair<int, int>(refTree.Id, parentModel.Id);
                        // Retrieving circular reference:
                        if (refsList.Contains(refsPair))
                        {
                            // One rule that will help this work: reference files are added *last*
                            parentModel.References.Add(refTree);
                            // Remaining siblings of this parent are not visited after a repeated
                            // pair.
                            break;
                        }
                        refsList.Add(refsPair);

                        // For a parent that is not a root or drawing, one list is shared by all of
                        // its children's subtrees, so a pair recorded in one branch is also seen
                        // in sibling branches.
                        GetChildRefItems(pdm, childItem, ref refTree, ref outData, dataUsed, refsList);

                        // Include the drawings of each file:
                        if (dataUsed.IncludeDrawings)
                        {
                            object[] childRef;
                            childItem.GetRefs(RefTypeDrawings, out childRef);
                            foreach (IEdmRefItem drawingItem in childRef)
                            {

                                FileListModel refDrawingTree = new FileListModel(pdm);
                                CreateEdmRefItemToModel(pdm, drawingItem, ref refDrawingTree, ref outData, dataUsed, true);

                                // A drawing with the same ID as the parent is not listed under
                                // that parent.
                                if (parentModel.Id != refDrawingTree.Id)
                                {
                                    parentModel.References.Add(refDrawingTree);
                                }
                            }
                        }

                        // Added after its drawings, so the drawings come first unless the sort
                        // below reorders them.
                        parentModel.References.Add(refTree);
                    }
                }

                // Sort the parent reference items into alphabetical order:
                if (1 < parentModel.References.Count)
                {
                    FileListModel subParent = parentModel.References.Find(f => f.Type == FileModelType.SubParent);
                    if (subParent == null)
                    {
                        parentModel.References.Sort(AlphanumComparatorFast);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure stops this parent's walk; the references gathered so far stay
                // attached.
                System.Diagnostics.Trace.Write(ex);              
                // The parent's references may be incomplete, so it carries the error as a warning.
                parentModel.StatusString = ex.Message;
                parentModel.FileStatus = StatusType.Warning;
                outData.hasWarningOrError = true;
            }
        }

        // optionally blocks application-level exception to need to deal with the lower level operations
        // that might cause some trouble ..
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
        private static bool CheckInFiles(PDM pdm, IEdmBatchUnlock batchUnlock, List<EdmSelItem> selectedItems, ref UploadParam[] uploads)
        {
            // Checks in the whole selection as one batch. It builds the tree, then checks each
            // item: an unexpected non-zero result on an uploaded file counts as a failure, and so
            // does a tolerated result carrying the blocking flag; other tolerated results become
            // warnings on the upload. With no failures, the files are unlocked, every upload is
            // marked succeeded, and true is returned. Otherwise a COMException leads to per-upload
            // errors, files checked in are restored to their recorded versions, added files are
            // deleted, and false is returned.
            EdmSelItem[] selections = selectedItems.ToArray();

            // Adding selections as Input:
            batchUnlock.AddSelection(pdm.Vault as EdmVault5, ref selections);

            EdmUnlockOpCallbackImpl cb = new EdmUnlockOpCallbackImpl();

            // Set the comment field:
            batchUnlock.Comment = uploads[0].Comment;

            int major = 0, minor = 0;
            pdm.Vault.GetVersion(ref major, ref minor);

            // Add additional flags to allow for >= 2020 compatibility ..
            bool run2020OrHigherFlags = true;
            // Example: versions 15.3 and 14.x take the older path, while 15.4 and 16.0 use the
            // newer flags.
            if ((major == 15 && minor <= 3) || major < 15)
            {
                run2020OrHigherFlags = false;
            }
            try
            {
                if (run2020OrHigherFlags)
                {
                    batchUnlock.CreateTree(0, UnlockFlagsCheckIn, cb);
                }
                else
                {
                    // Older vaults: get the latest versions first, then build the tree.
                    PDMUtility.GetLatest(pdm, ref selections);
                    // Older vaults get the latest versions of the selection first, then build the
                    // tree with a flag value of 1.
                    batchUnlock.CreateTree(0, 1, cb);
                }
                
                // Retrieve reference items for all transactions ..
                int failureCount = 0;
                object[] refItems;
                (batchUnlock as IEdmRefItemContainer).GetItems(RefItemsForCheckIn, out refItems);
                if (refItems != null && 0 < refItems.Length)
                {
                    IEdmUser7 user = pdm.User;
                    // Without a user object, files locked by others always count as failures.
                    bool canCheckInForOthers = false;
                    if (null != user)
                    {
                        canCheckInForOthers = user.HasSysRightEx(SysPermUndoOrCheckInForOthers);
                    }

                    // Sanity checks:
                    foreach (IEdmRefItem result in refItems)
                    {
                        object foundOperationResult;
                        result.GetProperty(RefPropResultMessage, out foundOperationResult);
                        object foundResult;
                        result.GetProperty(RefPropResult, out foundResult);
                        object foundFilename;
                        result.GetProperty(RefPropName, out foundFilename);

                        // Matched by current or original file name ignoring case; items that match
                        // no upload never count as failures in the first test below.
                        UploadParam foundUp = Array.Find<UploadParam>(
                            uploads, 
                            u => 
                                String.Compare(u.FileName, foundFilename.ToString(), true) == 0 
                                || String.Compare(u.OriginalFileName, foundFilename.ToString(), true) == 0);

                        // A non-zero result outside the tolerated list, on a file being uploaded,
                        // is a failure.
                        if (
                            (0 != (int)foundResult) &&
                            ((EdmResultErrorCodes_e.E_EDM_FILE_NOT_REGENERATED != (EdmResultErrorCodes_e)foundResult) && 
                            (EdmResultErrorCodes_e.E_EDM_FILE_NOT_LOCKED_BY_YOU != (EdmResultErrorCodes_e)foundResult) && 
                            (EdmResultErrorCodes_e.E_EDM_TOOLBOX_FILE_LOCATED_IN_NONTOOLBOX_FOLDER != (EdmResultErrorCodes_e)foundResult) && 
                            (EdmResultErrorCodes_e.E_EDM_SWDRW_SETTO_USE_INDEPENDENT_REV_TABLE != (EdmResultErrorCodes_e)foundResult) &&
                            (EdmResultErrorCodes_e.E_EDM_ASSEMBLY_IN_LDR_MODE != (EdmResultErrorCodes_e)foundResult) &&
                            (EdmResultErrorCodes_e.E_EDM_FILE_IN_3DXCOMPATIBILITY != (EdmResultErrorCodes_e)foundResult)) &&
                            (foundUp != null)
                        ) {
                            failureCount++;
                        }
                        else if (null != foundUp && EdmResultErrorCodes_e.E_EDM_FILE_NOT_LOCKED_BY_YOU == ((EdmResultErrorCodes_e)foundResult))
                        {
                            // Not locked by this user fails only for users without the right to
                            // check in for others.
                            if (!canCheckInForOthers)
                            {
                                failureCount++;
                            }
                        }

                        // Tolerated codes, plus circular references, fail only when the item
                        // carries the blocking flag; otherwise the matched upload keeps a warning
                        // with the vault's message, which the caller sees as its Error.
                        if (
                            ((EdmResultErrorCodes_e)foundResult == EdmResultErrorCodes_e.E_EDM_FILE_NOT_REGENERATED) ||
                            ((EdmResultErrorCodes_e)foundResult == EdmResultErrorCodes_e.E_EDM_TOOLBOX_FILE_LOCATED_IN_NONTOOLBOX_FOLDER) ||
                            ((EdmResultErrorCodes_e)foundResult == EdmResultErrorCodes_e.E_EDM_CIRCULAR_XREF) ||

                            ((EdmResultErrorCodes_e)foundResult == EdmResultErrorCodes_e.E_EDM_SWDRW_SETTO_USE_INDEPENDENT_REV_TABLE) ||
                            ((EdmResultErrorCodes_e)foundResult == EdmResultErrorCodes_e.E_EDM_FILE_NOT_LOCKED_BY_YOU) ||
                            ((EdmResultErrorCodes_e)foundResult == EdmResultErrorCodes_e.E_EDM_FILE_IN_3DXCOMPATIBILITY) ||
                            ((EdmResultErrorCodes_e)foundResult == EdmResultErrorCodes_e.E_EDM_ASSEMBLY_IN_LDR_MODE)
                        )
                        {
                            object foundHasBlocker;
                            result.GetProperty(RefPropBlockingError, out foundHasBlocker);
                            if ((bool)foundHasBlocker)
                            {
                                failureCount++;
                            }
                            else if (null != foundUp)
                            {
                                // Warning is set together with Error, so the message reads as a
                                // warning rather than a failed upload.
                                foundUp.Warning = true;
                                foundUp.Error = foundOperationResult.ToString();
                            }
                        }
                    }
                }
                // Unlocking happens only when every item passed, so the batch is checked in
                // entirely or not at all.
                if (0 == failureCount)
                {
                    batchUnlock.UnlockFiles(0, cb);

                    // Report operation as success to caller
                    foreach (UploadParam u in uploads)
                    {
                        u.Succeeded = true;
                    }
                }
                if (0 != failureCount)
                {
                    // A COMException with no special error code sends the failure to the handler
                    // below, where it reaches ResolveCheckinErrors.
                    throw new COMException();
                }

                return true;
            }
            catch (COMException e)
            {
                // set some status messages into the state variable
                foreach (UploadParam u in uploads)
                {
                    // Every upload is marked failed, so the restore and delete steps below
                    // consider each one.
                    u.Succeeded = false;
                }
                // File format not recognized:
                if (e.ErrorCode == (int)EdmResultErrorCodes_e.E_EDM_INVALID_FILE)
                {
                    // An unrecognized file format is reported on the first upload only.
                    uploads[0].Error = Localization.LocalizationManager.GetLocalizedString("Errors.File.FormatNotRecognized");
                }
                else if (e.ErrorCode == (int)EdmResultErrorCodes_e.E_EDM_NO_WORKFLOW)
                {
                    // A missing workflow is reported on the first upload with the raw COM message.
                    uploads[0].Error = e.Message;
                }
                else
                {
                    // resolve some of the set of generic errors we can have ...
                    ResolveCheckinErrors((IEdmRefItemContainer)batchUnlock, ref uploads);
                }
                // Invalidated data needs to be cleaned up so that server side isn't full of invalid data in repeated cases ...
                // Only include items here that has UploadAction.Add set, files uploaded by this method does not necessarily
                // have this done ..
                {
                    // Copy of the uploads that the clean-up loop walks.
                    List<UploadParam> uploadsCopy = new List<UploadParam>(uploads);
                    List<DeleteParam> filesToDelete = new List<DeleteParam>();

                    List<RestoreFile> filesToRestore = new List<RestoreFile>();

                    #region FilesToRestoreCheckIn
                    foreach (UploadParam u in uploadsCopy)
                    {
                        // Vault-relative path of the upload, used as the delete target for files
                        // that were added.
                        string localPath = System.IO.Path.Combine(u.VaultPath, u.FileName);
                        // True for every upload at this point, since all of them were just marked
                        // failed.
                        if (!string.IsNullOrEmpty(u.Error) || !u.Succeeded)
                        {
                            // Does not contain files already added to the vault database ..
                            if (u.GetInternalAction() == UploadAction.Add)
                            {
                                DeleteParam param = new DeleteParam()
                                {
                                    ItemType = ItemType.File,
                                    ItemPath = localPath,
                                    ID = u.ID,
                                };
                                filesToDelete.Add(param);
                            }
                            // Store files to be restored ..
                            // In case the file has been checked in before the failure raised this in the COM API ..
                            if (u.GetInternalAction() == UploadAction.CheckIn)
                            {
                                // Only check-in uploads whose FileIDAfterUpload is in the
                                // selection are restored, to the CurrentVersion stored during
                                // Upload; other check-in uploads are left as they are.
                                int foundIdx = selectedItems.FindIndex(Item => Item.mlDocID == u.FileIDAfterUpload);
                                if (-1 != foundIdx)
                                {
                                    // Conditional change ..
                                    EdmSelItem foundSelect = selectedItems[foundIdx];
                                    RestoreFile rf = new RestoreFile()
                                    {
                                        FileID = foundSelect.mlDocID,
                                        ParentID = foundSelect.mlProjID,
                                        CurrentVersion = u.CurrentVersion,
                                    };
                                    filesToRestore.Add( rf );
                                }
                            }
                        }
                    }
                    #endregion

                    #region RestoreFiles
                    if (0 < filesToRestore.Count)
                    {
                        // Restoring puts the pre-upload versions back into the local folders.
                        RestoreFiles(pdm.Vault, filesToRestore);
                    }
                    #endregion

                    #region Clean-Up Original Uploaded Files Workaround
                    // Remove the files that were added before the failure:
                    {
                        DeleteParam[] filesToDeleteArray = filesToDelete.ToArray();
                        // The shared delete helper receives the list even when it is empty.
                        PDMUtility.Delete(pdm,  ref filesToDeleteArray);
                    }

                    #endregion


                }
            }
            catch (Exception e)
            {
                throw e;
            }
            return false;
        }

        /// <summary>
        /// Writes each non-zero check-in result onto the matching upload as 'OriginalFileName:
        /// message' and marks that upload failed, matching by current or original name ignoring
        /// case. The return value depends only on the last item with a non-zero result: false when
        /// it matched an upload and either its code is not the not-regenerated code or it carries
        /// the blocking flag; true otherwise, including when there are no items.
        /// </summary>
        private static bool ResolveCheckinErrors(IEdmRefItemContainer refContainer, ref UploadParam[] uploads)
        {
            object[] refItems;
            refContainer.GetItems(RefItemsForCheckIn, out refItems);
            if (refItems != null && 0 < refItems.Length)
            {
                bool proceed = false;
                StringBuilder errorReport = new StringBuilder();
                // The report starts with a localized heading, and each matched failure adds one
                // line.
                errorReport.AppendLine(Localization.LocalizationManager.GetLocalizedString("Dialogs.CheckIn.Errors.Batch"));
                {
                    foreach (IEdmRefItem result in refItems)
                    {
                        object foundResult;
                        result.GetProperty(RefPropResult, out foundResult);

                        // Items whose result is zero passed and are left out of the report.
                        if ((int)foundResult != 0)
                        {
                            object foundFilename;
                            result.GetProperty(RefPropName, out foundFilename);
                            object foundResultMessage;
                            result.GetProperty(RefPropResultMessage, out foundResultMessage);

                            // Reset for each failing item, so only the last failing item decides
                            // the result.
                            proceed = false;
                            foreach (UploadParam u in uploads)
                            {
                                if ((String.Compare(u.FileName, foundFilename.ToString(), true) == 0) ||
                                String.Compare(u.OriginalFileName, foundFilename.ToString(), true) == 0) // Corrupt file on check in
                                {
                                    // The file: ... locale message
                                    errorReport.Append(Localization.LocalizationManager.GetLocalizedString("Labels.Filename"));
                                    errorReport.Append(" ");
                                    errorReport.Append(foundFilename);
                                    errorReport.Append(" ");
                                    errorReport.Append(Localization.LocalizationManager.GetLocalizedString("Labels.Error"));
                                    errorReport.Append(" ");
                                    errorReport.AppendLine(foundResultMessage.ToString());

                                    // The message uses the original file name, even when the match
                                    // was on the current name.
                                    u.Error = u.OriginalFileName + ": " + foundResultMessage.ToString();
                                    u.Succeeded = false;
                                    EdmResultErrorCodes_e resultCode = (EdmResultErrorCodes_e)foundResult;
                                    // Any code other than not-regenerated sets proceed and stops
                                    // the search over uploads.
                                    if ((int)foundResult != 0 &&
                                    resultCode != EdmResultErrorCodes_e.E_EDM_FILE_NOT_REGENERATED)
                                    {
                                        proceed = true;
                                    }
                                    if (EdmResultErrorCodes_e.E_EDM_FILE_NOT_REGENERATED != resultCode)
                                    {
                                        break;
                                    }

                                    // For not-regenerated results, the blocking flag alone decides
                                    // proceed.
                                    object foundHasBlocker;
                                    result.GetProperty(RefPropBlockingError, out foundHasBlocker);
                                    proceed = (bool)foundHasBlocker;
                                    break;
                                }
                            }
                        }
                    }
                }

                // proceed from the last failing item turns into a false result.
                if (proceed)
                {
                    // Robustly check for error ..
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// After a successful check-in, renames each selected file whose vault name ends in
        /// .web2SafeExtension to the name without that suffix; for example,
        /// Report.xls.web2SafeExtension becomes Report.xls. A file is matched to an upload by the
        /// ID recorded after the upload, or by the restored name. When a rename throws, the upload
        /// gets the error and the file is queued for deletion at the upload's vault path with its
        /// current name; all such files are deleted together at the end.
        /// </summary>
        private static void RenameDangerousFileExtensions(PDM pdm, List<EdmSelItem> selectedItems, ref UploadParam[] uploads)
        {
            //The point here is to avoid an exception where the file is renamed to a
            //"dangerous file extension name" that is already existing in the vault.
            //So we check each file before renaming it
            List<DeleteParam> filesToDelete = new List<DeleteParam>();

            foreach (EdmSelItem item in selectedItems)
            {
                UploadParam foundUpload = null;
                // The selection's document ID gives the file object, and its folder ID gives the
                // local path.
                IEdmFile5 file = pdm.Vault.GetObject(EdmObjectType.EdmObject_File, item.mlDocID) as IEdmFile5;
                string vaultFilePath = file.GetLocalPath(item.mlProjID);
                string filenameToRestore = "";

                // Compared ignoring case; for other names, the restored name is the full file
                // name.
                if (String.Compare(Path.GetExtension(vaultFilePath), ".web2SafeExtension", true) == 0)
                {
                    filenameToRestore = Path.GetFileNameWithoutExtension(vaultFilePath);
                }
                else
                {
                    filenameToRestore = Path.GetFileName(vaultFilePath);
                }

                // First upload whose recorded ID matches, or whose name equals the restored name
                // ignoring case.
                foreach (UploadParam u in uploads)
                {
                    // We can look into the target ID first:
                    if (item.mlDocID == u.FileIDAfterUpload ||
                        String.Compare(u.FileName, filenameToRestore, true) == 0)
                    {
                            foundUpload = u;
                            break;
                    }
                }

                // renaming the file so that it no longer carries the safe extension:
                try
                {
                    if (String.Compare(Path.GetExtension(vaultFilePath), ".web2SafeExtension", true) == 0)
                    {
                        // Only files that carry the safe extension are renamed; all others are
                        // left as they are.
                        file.Rename(0, filenameToRestore, true);
                    }
                }
                catch (Exception e)
                {
                    foundUpload.Error = e.Message;

                    // The file keeps its safe-extension name after a failed rename, so that name
                    // is used for the delete path.
                    DeleteParam param = new DeleteParam()
                    {
                        ItemType = ItemType.File,
                        ItemPath = Path.Combine(foundUpload.VaultPath, file.Name)
                    };
                    filesToDelete.Add(param);
                }
            }
            if (0 < filesToDelete.Count)
            {
                // clean up the duplicated files:
                DeleteParam[] filesToDeleteArray = filesToDelete.ToArray();
                // All files whose rename failed are deleted in one call.
                PDMUtility.Delete(pdm, ref filesToDeleteArray);
            }
        }

        /// <summary>
        /// Invoked when a checked out previously modified file is uploaded to the server.
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="vaultFilePath"></param>
        /// <param name="localFilePath"></param>
        /// <param name="upload"></param>
        private void CheckInFile(IEdmFolder5 folder, string vaultFilePath, string localFilePath, UploadParam upload)
        {
            // Overwrites the local vault copy with the uploaded file; a file still missing
            // afterwards is reported on the upload.
            File.Copy(localFilePath, vaultFilePath, true);
            if (!File.Exists(vaultFilePath))
            {
                upload.Error = Localization.LocalizationManager.GetLocalizedString("Errors.File.CopyFromUploadToVaultFailed");
                return;
            }
            // The lookup replaces the folder argument with the folder that holds the file.
            IEdmFile5 file = pdm.Vault.GetFileFromPath(vaultFilePath, out folder);
            // Single-file check-in with the upload's comment.
            file.UnlockFile(0, upload.Comment, UnlockFlagsSingleFile, null);
            upload.Succeeded = true;
        }

        /// <summary>
        /// Invokes when a local modified version of a document that was not previously in the Vault.
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="vaultFilePath"></param>
        /// <param name="localFilePath"></param>
        /// <param name="upload"></param>
        private void AddFile(IEdmFolder5 folder, string vaultFilePath, string localFilePath, UploadParam upload)
        {
            // PDM Standard were unable to transparently override the known dangerous filenames.
            // Patch, rename the file into .txt ..
            List<string> dangerousFileExtensions = new List<string>() { ".xls", ".ppt", ".doc" };
            // Files with a listed extension are moved to .txt before the add, replacing any
            // existing .txt of the same name, and are renamed back in the vault afterwards.
            // Example: Plan.xls is moved to Plan.txt, added, then renamed to Plan.xls.
            string extOfLocalFile = Path.GetExtension(localFilePath);
            if (dangerousFileExtensions.Contains(extOfLocalFile.ToLower()))
            {
                // A leftover .txt would block File.Move, so it is deleted first.
                if (File.Exists(Path.ChangeExtension(localFilePath, ".txt")))
                {
                    File.Delete(Path.ChangeExtension(localFilePath, ".txt"));
                }
                string tmpfilename = localFilePath;
                localFilePath = Path.ChangeExtension(localFilePath, ".txt");
                File.Move(tmpfilename, localFilePath);
            }

            // The add returns the new file's ID, which is then used to fetch the file object.
            int fileId = folder.AddFile(0, localFilePath, "", 0);
            IEdmFile5 file = pdm.Vault.GetObject(EdmObjectType.EdmObject_File, fileId) as IEdmFile5;

            // Restore the original extension once the file is in the vault:
            if (dangerousFileExtensions.Contains(extOfLocalFile.ToLower()))
            {
                // The original extension keeps its casing, since extOfLocalFile was only lowered
                // for the comparison.
                file.Rename(0, Path.GetFileName(Path.ChangeExtension(localFilePath, extOfLocalFile)), true);
            }
            // Checked in right away with the upload's comment, so the new file does not stay
            // checked out.
            file.UnlockFile(0, upload.Comment, UnlockFlagsSingleFile, null);
            upload.Succeeded = true;
        }

        /// <summary>
        /// Queues each path on a clear-local-cache utility and clears them all in one commit.
        /// </summary>
        private void ClearLocalCache(IEdmVault7 vault, IEnumerable<string> paths)
        {
            IEdmClearLocalCache clear = (IEdmClearLocalCache)vault.CreateUtility(UtilityClearLocalCache);
            foreach (string p in paths)
            {
                clear.AddFileByPath(p);
            }
            clear.CommitClear(null);
        }

        /// <summary>
        /// Gets a recorded version of each file back into its folder through one batch get; an
        /// empty list or a null vault does nothing.
        /// </summary>
        private static void RestoreFiles(IEdmVault7 vault, List<RestoreFile> filesToRestore)
        {
            if (0 < filesToRestore.Count && null != vault)
            {
                IEdmBatchGet batchGet = (IEdmBatchGet)vault.CreateUtility(UtilityBatchGet);
                if (null != batchGet)
                {
                    foreach (RestoreFile rs in filesToRestore)
                    {
                        // Each selection names the file, its folder and the version to fetch,
                        // which is the one recorded before the check-in.
                        batchGet.AddSelectionEx(vault as EdmVault5, rs.FileID, rs.ParentID, rs.CurrentVersion);
                    }

                    EdmGetOpCallbackImpl cb = new EdmGetOpCallbackImpl();
                    // The tree is built from all selections before GetFiles runs them.
                    batchGet.CreateTree(0, GetFlagsRestore);
                    batchGet.GetFiles(0, cb);
                }
            }
        }
    }
}
