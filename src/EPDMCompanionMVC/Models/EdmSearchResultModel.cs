/*
 * Flattens one vault file or folder into a list model, built either from a search result or from a
 * vault object. Both constructors fill id, name, path, lock, size, date and version data. They
 * derive a FileModelType through GetTypeFromFile11, and for files and toolbox parts they call
 * SetState, which resolves the workflow name from pdm.Workflows. Extension is computed lazily from
 * Name and reset whenever Name is assigned. The static GetType overloads classify an item without
 * building a model.
 */
using EPDM.Interop.epdm;
using EPDM.Interop.EdmInternal;
using EPDM.Interop.EdmObject;
using EPDMCompanionMVC.Utilities; //PDM, Settings
using EPDMCompanionMVC.Extensions; //EncodeValue
using EPDMCompanionMVC.Localization; //LocalizationManager
using EPDMCompanionMVC.Services.Cutlist;
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Script.Serialization;
using System.Runtime.Caching;
using EPDMCompanionMVC.Services.BOM;

namespace EPDMCompanionMVC.Models
{
    public class EdmSearchResultModel
    {
        protected PDM pdm;

        //internally used
        protected IEdmFile5 file;


        protected IEdmFolder5 folder;

       /// <summary>
       /// default(DateTime) means unset. The LocalModifiedDate getter then falls back to Modified.
       /// </summary>
       private DateTime _LocalModifiedDate;
        private static char[] INVALID_CHARS = System.IO.Path.GetInvalidFileNameChars();

        private string _name;
        private string _extension;

        public string CheckedOutBy { get; set; }

        public int Id { get; set; }

        public bool Locked { get; set; }
        public string LockedBy { get; set; }

        public string Path { get; set; }

        public bool PrivateStateFile { get; set; }

        public bool PrivateStateRight { get; set; }

        public bool SeePrivateStateFileContent { get; set; }

        public FileState State { get; set; }

        public long Size { get; set; }

        public FileModelType Type { get; set; }

        public CutListType CutListType { get; set; }

        public bool IsShared { get; set; }

        public int LatestVersion { get; set; }


        public int Version { get; set; }

        public string VersionComment { get; set; }


        public string Workflow { get; set; }


        public DateTime Modified { get; set; }

        /// <summary>
        /// Modified is converted to UTC and formatted with Settings.DateFormat.
        /// </summary>
        public string ModifiedUTC { get { return Modified.ToUniversalTime().ToString(Settings.DateFormat); } }

        [ScriptIgnore]
        public DateTime LocalModifiedDate
        {
            get { if (_LocalModifiedDate == default(DateTime)) { return Modified; } return _LocalModifiedDate; }
            set { _LocalModifiedDate = value; }
        }


        public string Name
        {
            get { return _name; }
            set
            {
                // Clearing the cached extension makes the next Extension read recompute it from
                // the new name.
                _extension = null;
                _name = value;
            }
        }

        [ScriptIgnore]
        public string Extension
        {
            get
            {
                // A null or empty cache triggers recomputation. A name containing invalid
                // file-name characters leaves _extension null. A name with no extension yields an
                // empty string, so it is recomputed on every read. Example: "Part.SLDPRT" gives
                // ".sldprt".
                if (string.IsNullOrEmpty(_extension))
                {
                    int invalidChar = Name.IndexOfAny(INVALID_CHARS);
                    if (invalidChar < 0)
                    {
                        _extension = System.IO.Path.GetExtension(Name).ToLower();
                    }
                }
                return _extension;
            }
        }

        public EdmSearchResultModel() { }

        public EdmSearchResultModel(PDM pdm, string vaultFolderPath, IEdmSearchResult5 result)
        {
            this.pdm = pdm;
            // file is null when the result is not a file object, and later branches choose their
            // path on that.
            this.file = result as IEdmFile5;

            this.CheckedOutBy = result.LockedByUserName;
            this.Id = result.ID;
            // Locked is derived from a nonzero locking user ID, while CheckedOutBy comes from the
            // result's user name.
            this.Locked = (result.LockedByUserID != 0);
            // FileDate is turned into its string form and parsed back with the current culture.
            this.Modified = DateTime.Parse(result.FileDate.ToString());
            this.Name = result.Name;
            this.Path = ResolvePath(vaultFolderPath, result.Path);

            if (this.file != null)
            {
                //search.FileSize iis not populating size, performance issue
                try
                {
                    // If the cast yields null, reading FileSize2 throws and the catch falls back
                    // to FileSize. Any other exception from FileSize2 takes the same fallback.
                    IEdmSearchResult6 r6 = result as IEdmSearchResult6;
                    this.Size = r6.FileSize2;
                }
                catch (Exception) {
                    this.Size = result.FileSize;
                }
            }
            else
            {
                this.Size = result.FileSize;
            }
            //EdmSearch result does not have results on state and Type - it skips them
            IEdmFile11 file11 = this.file as IEdmFile11;
            // Folders are recognized by ObjectType. Everything else is classified from IEdmFile11,
            // which gives File when that cast fails.
            this.Type = (result.ObjectType == EdmObjectType.EdmObject_Folder) ? FileModelType.Folder : GetTypeFromFile11(file11);

            if (this.file != null)
            {
                // Files take the file's CurrentVersion, and folders take the result's Version.
                LatestVersion = (Type != FileModelType.Folder) ? file.CurrentVersion : result.Version;

                if (Type == FileModelType.File || Type == FileModelType.ToolboxPart)
                {
                    bool privateStateFile = false;
                    if (file11 != null)
                    {
                        // A file is treated as private-state when the vault flags it so, when it
                        // has no current state, or when that state has no name.
                        privateStateFile = (file11.PrivateStateFile || file11.CurrentState == null || string.IsNullOrEmpty(file11.CurrentState.Name));
                        // VersionComment is read only here, for the current version, and only when
                        // the IEdmFile11 cast succeeded.
                        IEdmVersion5 version = ((IEdmEnumeratorVersion5)file).GetVersion(file.CurrentVersion);
                        VersionComment = version.Comment;

                    }

                    this.PrivateStateFile = privateStateFile;

                    SetState(file, PrivateStateFile);

                }
            }
            else
            {
                LatestVersion = result.Version;
                PrivateStateFile = false;
            }

            // Private-state files report the latest version, while others keep the version carried
            // by the search result.
            Version = PrivateStateFile ? LatestVersion : result.Version;
        }

        /// <summary>
        /// Path is folderPath joined with Name, with outer slashes trimmed. For example, "" with
        /// "a.txt" gives "a.txt". Size, Modified and Version are set only for non-folders that
        /// support IEdmFileInternal; otherwise they keep their defaults.
        /// </summary>
        public EdmSearchResultModel(PDM pdm, string folderPath, IEdmObject5 results)
        {
            this.pdm = pdm;

            file = results as IEdmFile5;

            this.Id = results.ID;
            this.Name = results.Name;
            this.Path = (folderPath + "/" + Name).Trim(new char[] { '/' }); ;
            this.PrivateStateFile = false;

            if (results.ObjectType != EdmObjectType.EdmObject_Folder)
            {
                // This branch dereferences file, so any non-folder object passed in must implement
                // IEdmFile5.
                this.CheckedOutBy = (file.LockedByUser != null) ? file.LockedByUser.Name : "";
                this.Locked = file.IsLocked;

                //This is really obscure way to get the info without performace of 1-2 seconds per file 
                IEdmFileInternal fileInternal = file as IEdmFileInternal;
                if (fileInternal != null)
                {
                    long internalSize = 0;
                    object internalDateTime = null;
                    // One internal call returns both size and date. The date comes back as an
                    // object, is parsed from its string form, and is copied into
                    // LocalModifiedDate.
                    fileInternal.InternalGetFileSizeAndDate(out internalSize, out internalDateTime);
                    Modified = DateTime.Parse(internalDateTime.ToString());
                    LocalModifiedDate = Modified;
                    Size = internalSize;
                    // Version is the highest readable version, while LatestVersion below is
                    // CurrentVersion, so the two can differ.
                    Version = fileInternal.HighestReadableVersion;
                }

                LatestVersion = file.CurrentVersion;
            }

            IEdmFile11 file11 = file as IEdmFile11;
            this.Type = (results.ObjectType == EdmObjectType.EdmObject_Folder) ? FileModelType.Folder : GetTypeFromFile11(file11);
            if (Type == FileModelType.File || Type == FileModelType.ToolboxPart)
            {
                // Unlike the search-result constructor, only the PrivateStateFile flag decides
                // here. A missing or unnamed state is not checked.
                this.PrivateStateFile = (file11 != null) ? file11.PrivateStateFile : false;

                SetState(file, PrivateStateFile);

            }

            
        }

        /// <summary>
        /// Returns -1 when file is null or lacks IEdmFileInternal; otherwise it returns the
        /// internal result for parentID. It neither reads nor changes this model's fields.
        /// </summary>
        public int GetHighestAccessibleVersion(IEdmFile5 file, int parentID)
        {
            int result = -1;
            if (file != null)
            {
                IEdmFileInternal fileInternal = file as IEdmFileInternal;
                if (fileInternal != null)
                {
                    result = fileInternal.IntGetHighestAccessibleVersion(parentID);
                }
            }
            return result;
        }

        /// <summary>
        /// Non-private files get State from CurrentState, and Workflow is set to the matching name
        /// in pdm.Workflows; it stays unchanged when no workflow matches. Private-state files get a
        /// placeholder state with ID -1, and PrivateStateFile is forced to true.
        /// </summary>
        protected void SetState(IEdmFile5 file, bool isPrivateState)
        {
            if (isPrivateState == false)
            {
                State = new FileState(file.CurrentState);

                Workflow workflow = pdm.Workflows.Find(wf => wf.Id == State.WorkflowID);
                if (workflow != null)
                {
                    this.Workflow = workflow.Name;
                }
            }
            else
            {
                this.PrivateStateFile = true;
                State = new FileState();
                State.Name = "<Private State>";
                State.ID = -1;
            }
        }

        protected static string ResolvePath(string rootPath, string path)
        {
            // Replace removes every occurrence of rootPath, not only the leading one. Example:
            // rootPath C:\V with path C:\V\Parts\a.prt gives \Parts\a.prt, then /Parts/a.prt, then
            // Parts/a.prt.
            path = path.Replace(rootPath, "");
            path = path.Replace("\\", "/");
            return path.Trim(new char[] { '/' });
        }

        /// <summary>
        /// Inserted files map to InternalComponent and cut lists to CutListItem. Other files map to
        /// ToolboxPart when the internal interface reports it. Everything else, including a null
        /// argument, maps to File.
        /// </summary>
        public static FileModelType GetTypeFromFile11(IEdmFile11 file11)
        {
            if (file11 != null)
            {
                switch (file11.FileType)
                {
                    case EdmFileType.EdmFileType_Inserted:
                        return FileModelType.InternalComponent;
                    case EdmFileType.EdmFileType_CutList:
                        return FileModelType.CutListItem;
                    default:
                        IEdmFileInternal fileInternal = file11 as IEdmFileInternal;
                        if (fileInternal != null && fileInternal.ToolboxPart)
                        {
                            return FileModelType.ToolboxPart;
                        }
                        break;
                }
            }

            return FileModelType.File;
        }

        public static FileModelType GetType(IEdmObject5 res)
        {
            if (res.ObjectType == EdmObjectType.EdmObject_Folder)
                return FileModelType.Folder;

            return GetTypeFromFile11(res as IEdmFile11);
        }

        public static FileModelType GetType(IEdmSearchResult5 res)
        {
            if (res.ObjectType == EdmObjectType.EdmObject_Folder)
                return FileModelType.Folder;

            return GetTypeFromFile11(res as IEdmFile11);
        }

        /// <summary>
        /// Tells only folder from non-folder and never returns any other type.
        /// </summary>
        protected FileModelType GetType(EdmObjectType edmObjectType)
        {
            if (edmObjectType == EdmObjectType.EdmObject_Folder)
                return FileModelType.Folder;

            return FileModelType.File;
        }

        /// <summary>
        /// Unlike GetTypeFromFile11, the toolbox check runs first and against this model's file, so
        /// a toolbox part takes precedence over the Inserted or CutList types.
        /// </summary>
        protected FileModelType GetType(EdmFileType edmFileType)
        {
            FileModelType type = FileModelType.File;
            IEdmFileInternal fileInternal = file as IEdmFileInternal;
            if (fileInternal != null && fileInternal.ToolboxPart)
            {
                return FileModelType.ToolboxPart;
            }
            switch (edmFileType)
            {
                case EdmFileType.EdmFileType_Inserted:
                    type = FileModelType.InternalComponent;
                    break;
                case EdmFileType.EdmFileType_CutList:
                    type = FileModelType.CutListItem;
                    break;
                default: break;
            }
            return type;
        }
    }
}
