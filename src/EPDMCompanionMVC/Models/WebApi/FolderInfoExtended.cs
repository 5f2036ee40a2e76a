/*
 * Folder details plus a warning message, which is null unless set.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public class FolderInfoExtended : FolderInfo
    {
        public string WarningMessage { get; set; }
    }
}
