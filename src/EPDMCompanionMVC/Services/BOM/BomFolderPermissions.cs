/*
 * Answers two computed-BOM rights questions for a PDM folder, viewing and activating, by calling
 * HasRightsEx on each property read; nothing is cached.
 */
using EPDM.Interop.epdm;

namespace EPDMCompanionMVC.Services.BOM
{
    public class BomFolderPermissions
    {
        private IEdmFolder5 _folder;
        public BomFolderPermissions(IEdmFolder5 folder)
        {
            _folder = folder;
        }
        public bool MaySeeComputedBom
        {
            get
            {
                return _folder.HasRightsEx(
                    (int)EdmRight.ERight_View_Computed_BOM, 0);
            }
        }

        public bool MayActivateComputedBom
        {
            get
            {
                return _folder.HasRightsEx(
                    (int)EdmRight.ERight_Activate_Computed_BOM, 0);
            }
        }
    }
}
