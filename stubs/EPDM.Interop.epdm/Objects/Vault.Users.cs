// Stand-in for the vault client API: the vault's user manager (logged-in user, users, rights).
using System;
using EPDM.Interop.epdm.Server;

namespace EPDM.Interop.epdm
{
    public partial class EdmVault5Class
    {
        public IEdmUser5 GetLoggedInUser()
        {
            throw Todo.NotDone();
        }

        public IEdmUser5 GetUser(object oNameOrID)
        {
            throw Todo.NotDone();
        }

        public void GetFolderPermissions(int lUserOrGroupID, EdmObjectType eType, int lFolderID, int lFlags, out EdmFolderPermission[] ppoPermissions)
        {
            throw Todo.NotDone();
        }

        public void GetStatePermissions(int lUserOrGroupID, EdmObjectType eType, int lStateID, out EdmStatePermission[] ppoPermissions)
        {
            throw Todo.NotDone();
        }

        public bool GetLoggedInUserSVPermission(int lPermission)
        {
            throw Todo.NotDone();
        }
    }
}
