using System;
using System.IO;
using EPDMCompanionMVC.Utilities;

namespace EPDMCompanionMVC.Models
{
    /// <summary>
    /// One file of an upload. The client posts the staged file name, the target vault folder
    /// and, for the upload itself, the Action it was given by the confirm step.
    /// </summary>
    public class UploadParam : ServiceParam
    {
        /// <summary>
        /// Name of the staged file in the upload folder, and its name in the vault.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Name of the file on the client.
        /// </summary>
        public string OriginalFileName { get; set; }

        /// <summary>
        /// Target vault folder, relative to the vault root.
        /// </summary>
        public string VaultPath { get; set; }

        /// <summary>
        /// Folder uploads: path of the file inside the dropped folder tree.
        /// </summary>
        public string RelativePath { get; set; }

        /// <summary>
        /// Folder uploads: the file lies outside the dropped folder tree.
        /// </summary>
        public bool NotPartOfUploadFolder { get; set; }

        public int FileSize { get; set; }

        public ItemType Type { get; set; }

        /// <summary>
        /// Action chosen by the client ("Add", "CheckIn" or "None"), as returned by the confirm
        /// step.
        /// </summary>
        public string Action { get; set; }

        /// <summary>
        /// Action decided on the server.
        /// </summary>
        public UploadAction InternalAction { get; set; }

        public bool Warning { get; set; }

        public string WarningString { get; set; }

        public string CheckedOutBy { get; set; }

        /// <summary>
        /// Check-in comment.
        /// </summary>
        public string Comment { get; set; }

        public int FileIDAfterUpload { get; set; }

        /// <summary>
        /// Version before the check-in, used to roll back.
        /// </summary>
        public int CurrentVersion { get; set; }

        /// <summary>
        /// Kind of file from its extension; parts sort before assemblies, assemblies before
        /// drawings.
        /// </summary>
        public UploadFileType FileType
        {
            get
            {
                switch (Path.GetExtension(FileName ?? string.Empty).ToLowerInvariant())
                {
                    case ".sldprt":
                        return UploadFileType.Part;
                    case ".sldasm":
                        return UploadFileType.Assembly;
                    case ".slddrw":
                        return UploadFileType.Drawing;
                    default:
                        return UploadFileType.Other;
                }
            }
        }

        /// <summary>
        /// The action posted by the client; None when it names no known action.
        /// </summary>
        public UploadAction GetInternalAction()
        {
            UploadAction action;
            if (!string.IsNullOrEmpty(Action) && Enum.TryParse(Action.Trim(), true, out action) && Enum.IsDefined(typeof(UploadAction), action))
            {
                return action;
            }
            return UploadAction.None;
        }

        /// <summary>
        /// The action decided on the server, as the client posts it back.
        /// </summary>
        public string GetActionString()
        {
            return InternalAction.ToString();
        }
    }
}
