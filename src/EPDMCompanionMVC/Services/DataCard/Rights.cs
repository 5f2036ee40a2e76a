/*
 * Checks once, at construction, whether the file's folder grants one fixed rights flag, and keeps
 * the answer in a public field.
 */
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Services;
using EPDMCompanionMVC.Extensions;
using EPDM.Interop.epdm;
using System.Web;

namespace EPDMCompanionMVC.Services.DataCard
{
    public class Rights
    {
        public bool editVersionFreeVariable;

        public Rights(FileListModel file)
        {
            this.editVersionFreeVariable = file.Folder.HasRightsEx(1048576, 0);
        }
    }
}
