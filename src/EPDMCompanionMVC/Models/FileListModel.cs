/*
 * Builds a view model for one vault file from the PDM interop objects, through constructors that
 * take a search result, a generic vault object with a path, a file with its folder, or a reference
 * with its folder. The file-and-folder and reference constructors first store the folder. They
 * then fill identity, lock, type and version through SetFileProperties, then size, dates and
 * private state, and finish with SetState. Folder falls back to the vault root, so rights checks
 * have a folder even when none was given. Display helpers work out drawing status, the format from
 * a shared extension map, the icon class and readable sizes on demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static EPDMCompanionMVC.Services.File.FileCache;
using EPDM.Interop.epdm;
using EPDM.Interop.EdmInternal;
using System.IO;
using System.Web.Script.Serialization;
using EPDMCompanionMVC.Services.DataCard;
using EPDMCompanionMVC.Utilities;

namespace EPDMCompanionMVC.Models
{
    public class FileListModel : EdmSearchResultModel
    {
        /// <summary>
        /// Guards the one-time build of the shared extension-to-format map.
        /// </summary>
        private static object lockFormats = new object();
        /// <summary>
        /// Filled on the first read of Configurations; null means not loaded yet.
        /// </summary>
        private List<string> configurations;
        private List<FileTransition> availableTransitions;



        /// <summary>
        /// Backing field for References; the getter replaces null with an empty list.
        /// </summary>
        private List<FileListModel> references;

        /// <summary>
        /// Whole days since the file's last workflow transition, or 0 when the vault reports no
        /// transition date.
        /// </summary>
        public int DaysInState { get; set; }

        public DateTime LastHistory;
        public ModelType modelType;

		/// <summary>
		/// True if local file was checked out, obsolete, and then overwritten by another version.
		/// </summary>
		bool LocalOverwrittenVersionObsolete { get; set; }

        #region properties
        /// <summary>
        /// in search results this is a relative path, 
        /// contains backslash operators (\)
        /// </summary>
        public string ParentPath { get; set; }

        /// <summary>
        /// in fsbrowser this is a full path.
        /// contains forward slash operators (/)
        /// </summary>
        [ScriptIgnore]
        public string LocalPath { get; set; }

        /// <summary>
        /// Configuration of the file.
        /// </summary>
        public string Config { get; set; }
              
        public bool CanSeeThisFile { get; set; }
        public string StatusString { get; set; }
        public StatusType FileStatus { get; set; }
        public UploadAction uploadAction { get; set; }
        /// <summary>
        /// LockedByMe and CanUndoOrCheckInForOtherUser are filled from the current vault user in
        /// SetFileProperties(pdm, file).
        /// </summary>
        public bool LockedByMe { get; set; }
        public bool CanUndoOrCheckInForOtherUser { get; set; }
        public bool NewlyAdded { get; set; }

        private string _hashedModel;
        /// <summary>
        /// When no stored hash exists, a hash is computed on each read from version, path, name,
        /// extension (empty string when null), vault name and modified date, so the result follows
        /// later changes to those values.
        /// </summary>
        public string HashedModel
        {
            get
            {
                if (String.IsNullOrEmpty(_hashedModel))
                {
                    return CachedFile.GetHash(Convert.ToString(Version), Path, Name, Extension ?? String.Empty, pdm.Vault.Name, this.Modified, null, null);
                }
                else
                {
                    return _hashedModel;
                }
            }
        }

        /// <summary>
        /// Removes any invalid file-name characters from Name, then compares the remaining
        /// extension with .slddrw ignoring case; for example "Bracket.SLDDRW" gives true and
        /// "Bracket.sldprt" gives false.
        /// </summary>
        public bool IsDrawing
        {
            get
            {
				return String.Compare(System.IO.Path.GetExtension(String.Concat(Name.Split(System.IO.Path.GetInvalidFileNameChars()))), ".slddrw", true) == 0;
            }
        }

        #region children
        /// <summary>
        /// Never returns null: a null list, including one assigned through the setter, is replaced
        /// by a new empty list on the next read.
        /// </summary>
        public List<FileListModel> References
        {
            get
            {
                if (references == null)
                {
                    references = new List<FileListModel>();
                }

                return references;
            }
            set
            {
                references = value;
            }
        }

        public List<string> CustomFields { get; set; }
        #endregion
        #endregion

        public string Category { get; set; }
        public string CheckedOutIn { get; set; }
        public string FileType { get; set; }

		/// <summary>
		/// Is this file a reference of the model that called the drawing controller?
		/// </summary>
		[ScriptIgnore]
		public bool IsRootModel { get; set; }

		/// <summary>
		/// Sets the defaults used by the PDM-only and file-and-folder constructors; Version stays
		/// -1 until SetFileProperties assigns it. The search-result and object constructors chain
		/// to the base instead, so they set only their own subset of these values.
		/// </summary>
		private FileListModel()
            : base()
        {
            CustomFields = new List<string>();
            DaysInState = 0;
            Path = "";
            Name = "";
            Version = -1;
            PrivateStateFile = false;
            LocalOverwrittenVersionObsolete = false;
            CanSeeThisFile = true;
            FileStatus = StatusType.Nothing;
            LockedByMe = false;
            CanUndoOrCheckInForOtherUser = false;
            IsRootModel = false;
            Category = "";
            CheckedOutIn = "";
            FileType = "";
        }

        public FileListModel(PDM pdm)
            : this()
        { 
            this.pdm = pdm; 
        }

        /// <summary>
        /// Builds from a search result. When a response is given, private-state rights come from
        /// its prefetched FolderRights entries rather than a rights call per file; a missing key
        /// yields the default value of the pair.
        /// </summary>
        public FileListModel(PDM pdm, IEdmSearchResult5 res, FileListResponse response = null)
            : base(pdm, pdm.Vault.RootFolderPath, res)
        {
            LocalOverwrittenVersionObsolete = false;
			
			CanSeeThisFile = true;
            CustomFields = new List<string>();
            FileStatus = StatusType.Nothing;
            LockedByMe = false;
            CanUndoOrCheckInForOtherUser = false;

            if (File != null)
            {
                if (response != null)
                {
                    this.PrivateStateRight = response.FolderRights.FirstOrDefault(x => String.CompareOrdinal(x.Key, "privateState") == 0).Value;
                    this.SeePrivateStateFileContent = response.FolderRights.FirstOrDefault(x => String.CompareOrdinal(x.Key, "privateStateContents") == 0).Value;
                }
                else
                {
                    PrivateStateRight = Folder.HasRightsEx((int)EdmRightFlags2.edmRight_ModifyPrivateState, 0);

                    SeePrivateStateFileContent = Folder.HasRightsEx((int)EdmRightFlags2.edmRight_ReadPrivateData, 0);
                }
                
                IEdmFileInternal ifile = File as IEdmFileInternal;

                // IsShared is true when the vault counts at least one share for this file ID.
                IsShared = (ifile.GetSharedCount(Id) > 0);
            }
        }

        /// <summary>
        /// Works like the search-result constructor but takes any vault object and an explicit
        /// path, and also computes DaysInState.
        /// </summary>
        public FileListModel(PDM pdm, IEdmObject5 res, string path, FileListResponse response = null)
            : base(pdm, path, res)
        {
            LocalOverwrittenVersionObsolete = false;

            CanSeeThisFile = true;
            CustomFields = new List<string>();
            FileStatus = StatusType.Nothing;
            LockedByMe = false;
            CanUndoOrCheckInForOtherUser = false;

            if (File != null)
            {
				if (response != null)
				{
					PrivateStateRight = response.FolderRights.FirstOrDefault(x => String.CompareOrdinal(x.Key, "privateState") == 0).Value;
				    SeePrivateStateFileContent = response.FolderRights.FirstOrDefault(x => String.CompareOrdinal(x.Key, "privateStateContents") == 0).Value;
                }
				else
				{
					PrivateStateRight = Folder.HasRightsEx((int)EdmRightFlags2.edmRight_ModifyPrivateState, 0);

				    SeePrivateStateFileContent = Folder.HasRightsEx((int) EdmRightFlags2.edmRight_ReadPrivateData, 0);
                }
                

                IEdmFileInternal ifile = File as IEdmFileInternal;

                IsShared = (ifile.GetSharedCount(Id) > 0);

                // Counts whole days only: a transition 3 days 20 hours ago gives 3, and
                // DateTime.MinValue means no transition and gives 0.
                DaysInState = ifile.LastTransitionDate > DateTime.MinValue ? (DateTime.Now - ifile.LastTransitionDate).Days : 0;
            }
        }

        /// <summary>
        /// Builds the full model for a file in a specific folder. The folder is stored first
        /// because the rights checks below and SetFileProperties read Folder and folder.
        /// </summary>
        public FileListModel(PDM pdm, IEdmFile5 file, IEdmFolder5 folder)
            : this(pdm)
        {
            this.folder = folder;

            this.CanSeeThisFile = this.Folder.HasRightsEx((int)EdmRightFlags.EdmRight_See, 0);
            PrivateStateRight = this.Folder.HasRightsEx((int)EdmRightFlags2.edmRight_ModifyPrivateState, 0);
            SeePrivateStateFileContent = this.Folder.HasRightsEx((int)EdmRightFlags2.edmRight_ReadPrivateData, 0);

			PrivateStateFile = false;
			LocalOverwrittenVersionObsolete = false;
			
			// Fills ID, name, lock, path, type, version and workflow state; Type must be set here
			// before the local-copy branch below reads it.
			SetFileProperties(pdm, file);
            bool outOfDate = false;

            LocalOverwrittenVersionObsolete = false;

            FileStatus = StatusType.Nothing;

            IEdmFile12 file12 = file as IEdmFile12;
            if (file12 != null)
            {
                // An empty current state name is also treated as a private state.
                PrivateStateFile = file12.PrivateStateFile || String.IsNullOrEmpty(file12.CurrentState.Name);
            }

            // Only ordinary files and toolbox parts are compared with a local copy; internal
            // components and cut-list items take their values from the vault further down.
            if (Type == FileModelType.NotInternal || Type == FileModelType.ToolboxPart)
            {
                long folderId = folder.ID;
                bool overwrittenVersion = false;
                long currentLocalVersion = 0L;
                object folderRef;

                if (file12 != null)
                {
                    // folderRef is passed by reference, so it is reset to the folder ID before
                    // every call that takes it.
                    folderRef = folderId;
                    // Also reports whether the local copy was an obsolete version that has since
                    // been overwritten.
                    currentLocalVersion = file12.GetLocalVersionNo2(ref folderRef, out overwrittenVersion);

                    LocalOverwrittenVersionObsolete = overwrittenVersion;

                    if (LocalOverwrittenVersionObsolete)
                    {
                        object versionNo = null;
                        object pathOrFolder = null;
                        // When the local copy is an obsolete overwritten version, requests a file
                        // copy with the EdmGet_Refs flag.
                        file12.GetFileCopy(0, ref versionNo, ref pathOrFolder, (int)EdmGetFlag.EdmGet_Refs, String.Empty);
                    }

                    folderRef = folderId;
                    // The local modified date is read only in this branch; a null date leaves
                    // LocalModifiedDate unset.
                    object modifDate = file.GetLocalFileDate(ref folderRef);
                    if (modifDate != null)
                        LocalModifiedDate = DateTime.Parse(modifDate.ToString());
                }
                else
                {
                    folderRef = folderId;
                    currentLocalVersion = file.GetLocalVersionNo(ref folderRef);
                }

                long currentVaultVersion = file.CurrentVersion;

                // The file is out of date when the local version is older than the vault's, or is
                // -1 or -2; for example local 3 against vault 5 is out of date, and local 5
                // against vault 5 is not.
                outOfDate = currentLocalVersion < currentVaultVersion ||
                            -1 == currentLocalVersion ||
                            -2 == currentLocalVersion;

                // Only a current local copy supplies Modified and Size, read from the file on disk
                // in this folder.
                if (!outOfDate && (-1 != currentLocalVersion) && (-2 != currentLocalVersion))
                {
                    folderRef = folderId;
                    Modified = DateTime.Parse(file.GetLocalFileDate(ref folderRef).ToString());
                    folderRef = folderId;
					Size = ((IEdmFile9)file).GetLocalFileSize2(ref folderRef);
                }
            }

            // Out-of-date files, internal components and cut-list items take size and date from
            // the vault through IEdmFileInternal, and LocalModifiedDate is set to that same date.
            if (outOfDate || Type == FileModelType.InternalComponent || Type == FileModelType.CutListItem)
            {
                IEdmFileInternal ifile = file as IEdmFileInternal;
                if (ifile != null)
                {
                    long fileSize;
                    object fileDate;
                    ifile.InternalGetFileSizeAndDate(out fileSize, out fileDate);
                    Modified = DateTime.Parse(fileDate.ToString());
                    LocalModifiedDate = Modified;
					Size = fileSize;
				}
            }

            // Runs last so the state is built from the PrivateStateFile value worked out above.
            SetState(file, PrivateStateFile);
        }

        /// <summary>
        /// Builds a model from a file reference. The referenced file is stored before
        /// SetFileProperties because that method reads it for version, sharing and transition data.
        /// </summary>
        public FileListModel(PDM pdm, IEdmReference10 fileRef, IEdmFolder5 folder) : this(pdm)
        {
            file = fileRef.File;
            this.folder = folder;
            this.CanSeeThisFile = this.Folder.HasRightsEx((int)EdmRightFlags.EdmRight_See, 0);

            PrivateStateRight = this.Folder.HasRightsEx((int)EdmRightFlags2.edmRight_ModifyPrivateState, 0);
            SeePrivateStateFileContent = this.Folder.HasRightsEx((int)EdmRightFlags2.edmRight_ReadPrivateData, 0);
            PrivateStateFile = false;

            FileStatus = StatusType.Nothing;

            SetFileProperties(pdm, fileRef);

            // Size and dates always come from the vault here; there is no comparison with a local
            // copy.
            IEdmFileInternal ifile = file as IEdmFileInternal;
            if (ifile != null)
            {
                long fileSize;
                object fileDate;
                ifile.InternalGetFileSizeAndDate(out fileSize, out fileDate);
                Modified = DateTime.Parse(fileDate.ToString());
                LocalModifiedDate = Modified;
                Size = fileSize;
            }

            IEdmFile11 file11 = file as IEdmFile11;
            if (file11 != null)
            {
                // PrivateStateFile is taken only when the file supports IEdmFile11; otherwise it
                // stays false.
                PrivateStateFile = file11.PrivateStateFile;
            }

            SetState(file, PrivateStateFile);
        }

        /// <summary>
        /// Matches the lock owner against the given name without regard to case; returns false when
        /// no owner is recorded.
        /// </summary>
        public bool IsLockedByMe(string username)
        {
            return LockedBy != null && LockedBy.ToLower() == username.ToLower();
        }

        /// <summary>
        /// Exact string match between the locking computer and this process's machine name.
        /// </summary>
        [ScriptIgnore]
        public bool IsLockedOnThisMachine
        {
            get
            {
                return this.Locked && File.LockedOnComputer == Environment.MachineName;
            }
        }

        /// <summary>
        /// Joins the folder's local path with the file name and compares it with the vault lock
        /// path by exact string equality, so any difference in case or separators gives false.
        /// </summary>
        [ScriptIgnore]
        public bool IsLockedInThisFolder
        {
            get
            {
                if (this.Locked)
                {
                    string localPath = System.IO.Path.Combine(this.Folder.LocalPath, this.Name);
                    string lockPath = File.LockPath;
                    return localPath == lockPath;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Hides the base ResolvePath and supplies the vault root folder path as the base.
        /// </summary>
        protected static new string ResolvePath(PDM pdm, string path)
        {
            return EdmSearchResultModel.ResolvePath(pdm.Vault.RootFolderPath, path);
        }

        /// <summary>
        /// When the file is unlocked or no user is given, LockedBy and CheckedOutBy keep whatever
        /// they held before.
        /// </summary>
        private void SetLocked(bool locked, IEdmUser5 lockedByUser)
        {
            Locked = locked;
            if (Locked && lockedByUser != null)
            {
                LockedBy = lockedByUser.Name;
                this.CheckedOutBy = lockedByUser.Name;
            }
        }

        /// <summary>
        /// Follows the same rule as the private overload, for a user name already held as text.
        /// </summary>
        public void SetLocked(bool locked, string lockedByUser)
        {
            Locked = locked;
            if (Locked && lockedByUser != null)
            {
                LockedBy = lockedByUser;
                CheckedOutBy = lockedByUser;
            }
        }

        //Set parameters of file model from a file reference
        public void SetFileProperties(PDM pdm, IEdmReference10 fileRef)
        {
            // Path is resolved only when a folder is known and otherwise keeps its earlier value.
            // Version comes from GetHighestAccessibleVersion with the folder ID, or 0 when no
            // folder is set.
            Id = fileRef.FileID;
            Name = fileRef.Name;
            SetLocked(fileRef.IsLocked, fileRef.LockedByUser);
            if (folder != null)
            {
                Path = ResolvePath(pdm, fileRef.FoundPath);
            }
            
            LatestVersion = fileRef.VersionLocal;
            Version = GetHighestAccessibleVersion(file, folder != null ? folder.ID : 0);

            int flags = fileRef.EdmRefFlags;
            // Only a flags value exactly equal to EdmRef_Item counts as an internal component; any
            // other value, including combined flags, gives NotInternal.
            Type = flags == (int)EdmRefFlags.EdmRef_Item ? FileModelType.InternalComponent : FileModelType.NotInternal;

            if (file != null)
            {
                IEdmFileInternal ifile = file as IEdmFileInternal;
                IsShared = (ifile.GetSharedCount(Id) > 0);

                this.DaysInState = ifile.LastTransitionDate > DateTime.MinValue ? (DateTime.Now - ifile.LastTransitionDate).Days : 0;

                if (Type == FileModelType.CutListItem)
                {
                    switch (ifile.GetCutlistTypeID(Id))
                    {
                        case 6:
                            this.CutListType = Models.CutListType.SolidBody;
                            break;
                        case 7:
                            this.CutListType = Models.CutListType.Sheetmetal;
                            break;
                        default:
                            this.CutListType = Models.CutListType.Weldment;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Fills the model from a file. The file is stored before the other steps so File and the
        /// later steps see it; Path becomes vault-relative while LocalPath keeps the folder's local
        /// path.
        /// </summary>
        public void SetFileProperties(PDM pdm, IEdmFile5 file)
        {
            Id = file.ID;
            Name = file.Name;
            this.file = file;
            SetLocked(file.IsLocked, file.LockedByUser);
            if (folder != null)
            {
                Path = ResolvePath(pdm, file.GetLocalPath(folder.ID));
                LocalPath = folder.LocalPath;
            }

            IEdmFile8 file8 = file as IEdmFile8;
            // Type is derived from the IEdmFile8 file type through GetType.
            Type = GetType(file8.FileType);

            if (file != null)
            {
                IEdmFileInternal ifile = file as IEdmFileInternal;
                IsShared = (ifile.GetSharedCount(Id) > 0);

                this.DaysInState = ifile.LastTransitionDate > DateTime.MinValue ? (DateTime.Now - ifile.LastTransitionDate).Days : 0;

                if (Type == FileModelType.CutListItem)
                {
                    // Cut-list type ID 6 maps to SolidBody, 7 maps to Sheetmetal, and any other ID
                    // maps to Weldment.
                    switch (ifile.GetCutlistTypeID(Id))
                    {
                        case 6:
                            this.CutListType = Models.CutListType.SolidBody;
                            break;
                        case 7:
                            this.CutListType = Models.CutListType.Sheetmetal;
                            break;
                        default:
                            this.CutListType = Models.CutListType.Weldment;
                            break;
                    }
                }
            }

            // LatestVersion holds the vault's current version, and Version holds the result of
            // GetHighestAccessibleVersion for the folder (0 when none is set).
            LatestVersion = file.CurrentVersion;
            Version = GetHighestAccessibleVersion(file, folder != null ? folder.ID : 0);

            State = new FileState(file.CurrentState);
            // The workflow name is looked up by the state's workflow ID and left unchanged when no
            // workflow is found.
            Workflow wf = Models.Workflow.GetWorkflow(pdm, State.WorkflowID);
            if (wf != null)
            {
                Workflow = wf.Name;
            }

            IEdmUser7 user = pdm.User;
            if (user != null)
            {
                LockedByMe = IsLockedByMe(user.Name);
                // Passes the take-others-checkout and unlock-others permissions combined into a
                // single flag value.
                CanUndoOrCheckInForOtherUser = user.HasSysRightEx((EdmSysPerm)(EdmSysPerm2.edmSysPerm_TakeOthersCheckout | EdmSysPerm2.edmSysPerm_UnlockOthers));
            }
        }

        /// <summary>
        /// Loaded from DataCardService on the first read and cached; a null result is fetched again
        /// on the next read.
        /// </summary>
        [ScriptIgnore]
        public List<string> Configurations
        {
            get
            {
                if (configurations == null)
                {
                    configurations = DataCardService.GetConfigurations(File);
                }

                return configurations;
            }
        }

        
        /// <summary>
        /// Never null on read; a null value is replaced by a new empty list.
        /// </summary>
        public List<FileTransition> AvailableTransitions
        {
            get
            {
                if (availableTransitions == null)
                {
                    availableTransitions = new List<FileTransition>();
                }
                return availableTransitions;
            }
            set
            {
                availableTransitions = value;
            }
        }

        private static Dictionary<string, FileFormat> _FileFormatMap;
        /// <summary>
        /// Built once per process with double-checked locking. The dictionary is published only
        /// after every entry is added, so readers never see a partial map. Keys are lowercase with
        /// a leading dot and use the default case-sensitive comparer, and Dictionary.Add would
        /// throw if an extension appeared in two lists.
        /// </summary>
        private static Dictionary<string, FileFormat> FileFormatMap
        {
            get
            {
                if (_FileFormatMap == null)
                {
                    lock (lockFormats)
                    {
                        if (_FileFormatMap == null)
                        {
                            string[] unsupported = new string[] { ".1", ".2", ".smg", ".svcm", ".svap", ".svpj" };
                            string[] image = new string[] { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".svg" };
                            string[] html = new string[] { ".htm", ".html" };
                            string[] outsidein = new string[] { ".pdf", ".tif" };
                            string[] video = new string[] { ".avi", ".mpeg", ".mpg", ".mpe", ".mp4", ".m1s", ".mpa", ".mp2", ".m2a", ".mp2v", ".m2v", ".m2s", ".mov", ".qt", ".asf", ".asx", ".wmv", ".wma", ".wmx", ".rm", ".ra", ".ram", ".mvb", ".3gp", ".ogm", ".mkv" };

                            string[] webgl = new string[] { ".sldprt", ".sldasm", ".slddrw", ".eprt", ".easm", ".edrw", ".dwg", ".dxf", ".sat", ".sab", ".3dxml", ".iges", ".igs", ".step", ".stp", ".jt", ".x_t", ".x_b", ".stl", ".catpart", ".catproduct", ".ipt", ".iam", ".par", ".asm", ".prt" };

                            var map = new Dictionary<string, FileFormat>();

                            System.Array.ForEach(unsupported, (x) => map.Add(x, FileFormat.Unsupported));
                            System.Array.ForEach(image, (x) => map.Add(x, FileFormat.Image));
                            System.Array.ForEach(video, (x) => map.Add(x, FileFormat.Video));
                            System.Array.ForEach(html, (x) => map.Add(x, FileFormat.Html));
                            System.Array.ForEach(webgl, (x) => map.Add(x, FileFormat.WebGLSupported));
                            System.Array.ForEach(outsidein, (x) => map.Add(x, FileFormat.OutsideIn));

                            // these are the special ones.
                            map.Add(".txt", FileFormat.Text);
                            map.Add(".ipj", FileFormat.Inventor);

                            _FileFormatMap = map;
                        }

                    }
                }

                return _FileFormatMap;
            }
        }

        /// <summary>
        /// Returns Undefined when the extension is null or not in the map. The lookup is
        /// case-sensitive, so ".PDF" gives Undefined while ".pdf" gives OutsideIn.
        /// </summary>
        public static FileFormat GetFormat(FileListModel model)
        {
            if (model.Extension != null && FileFormatMap.ContainsKey(model.Extension))
            {
                return FileFormatMap[model.Extension];
            }
            else
            {
                return FileFormat.Undefined;
            }

        }

        private FileFormat? _Format;
        /// <summary>
        /// Caches the result, but an Undefined result is looked up again on every read, so it picks
        /// up an extension that is set later.
        /// </summary>
        public FileFormat Format
        {
            get
            {
                if (!_Format.HasValue || _Format == FileFormat.Undefined)
                {
                    _Format = GetFormat(this);
                }

                return _Format.Value;
            }
        }

        [ScriptIgnore]
        public IEdmFile5 File
        {
            get
            {
                return this.file;
            }
        }

        [ScriptIgnore]
        public IEdmFolder5 Folder
        {
            get
            {
                // Falls back to the vault root folder when no folder was given.
                return folder ?? pdm.Vault.RootFolder;
            }
        }

        /// <summary>
        /// In auto mode the size is divided by 1024 until it drops below 1024: 1,572,864 bytes
        /// gives "1.5 MB" and 500 gives "500.0 B". A named unit divides until that unit is reached,
        /// and an unknown mode leaves the size in bytes.
        /// </summary>
        [Obsolete("This method is no longer necessary in 2018, due to the focus on client-side rendering.", false)]
        public string NiceFileSize(string mode = "auto")
        {
            string[] units = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };
            int iteration = 0;
            double size = Size;
            if (mode == "auto")
            {
                while (size >= 1024D)
                {
                    size = size / 1024D;
                    iteration++;
                }
            }
            else
            {
                if (units.Contains(mode))
                {
                    while (units[iteration] != mode)
                    {
                        size = size / 1024D;
                        iteration++;
                    }
                }

            }

            return string.Format("{0} {1}", Math.Round(size, 1).ToString("0.0"), units[iteration]);
        }

        /// <summary>
        /// Returns true only when the first permission entry returned for the current user on the
        /// folder contains every bit of the requested right. Returns false when the vault has no
        /// user manager, there is no user, or no entries come back.
        /// </summary>
        public bool HasPermissionOnFolder(int FolderId, EdmRightFlags PermissionToCheck)
        {
            bool bReturn = false;
            IEdmUserMgr7 aUserMgr = pdm.Vault as IEdmUserMgr7;
            if (aUserMgr != null)
            {
                IEdmUser10 aUser = pdm.User;
                if (aUser != null)
                {
                    EdmFolderPermission[] pPermRets;
                    aUserMgr.GetFolderPermissions(aUser.ID, aUser.ObjectType, FolderId, 1, out pPermRets);
                    if (pPermRets != null && pPermRets.Length > 0)
                    {
                        bReturn = (((EdmFolderPermission)pPermRets.GetValue(0)).mlEdmRightFlag & (int)PermissionToCheck) == (int)PermissionToCheck;
                    }
                }
            }

            return bReturn;
        }

        public string IconCssClass
        {
            get
            {
                // Returns the extension with its leading dots removed, so ".sldprt" gives
                // "sldprt"; returns an empty string when there is no extension.
                return Extension == null ? "" : Extension.TrimStart(new char[] { '.' });
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
