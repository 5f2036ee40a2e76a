// Stand-in for the vault client API: the vault's user manager (logged-in user, users, rights).
using System;
using System.Linq;
using EPDM.Interop.epdm.Server;

namespace EPDM.Interop.epdm
{
    public partial class EdmVault5Class
    {
        // Null before login.
        public IEdmUser5 GetLoggedInUser()
        {
            return IsLoggedIn ? new UserObject(this, userId) : null;
        }

        // By id (int) or name (string, any case); null when there is no such user.
        public IEdmUser5 GetUser(object oNameOrID)
        {
            int id = Read(d => d.FindUser(oNameOrID)?.Id ?? 0);
            return id == 0 ? null : new UserObject(this, id);
        }

        // One entry: the rights of the user (with his groups) or group on the folder, inherited from above.
        public void GetFolderPermissions(int lUserOrGroupID, EdmObjectType eType, int lFolderID, int lFlags, out EdmFolderPermission[] ppoPermissions)
        {
            int rights = Read(d => d.FolderRightsOf(lUserOrGroupID, lFolderID));
            ppoPermissions = new[] { new EdmFolderPermission { mlEdmRightFlag = rights } };
        }

        // The state rights given to this user or group itself, one entry per state (all states when lStateID is 0).
        public void GetStatePermissions(int lUserOrGroupID, EdmObjectType eType, int lStateID, out EdmStatePermission[] ppoPermissions)
        {
            ppoPermissions = Read(d => d.Workflows.SelectMany(w => w.States)
                .Where(s => lStateID == 0 || s.Id == lStateID)
                .Select(s => new EdmStatePermission
                {
                    mlStateID = s.Id,
                    mlEdmRightFlag = s.Rights.Where(r => r.Id == lUserOrGroupID).Aggregate(0, (a, r) => a | r.Flags)
                })
                .Where(p => p.mlEdmRightFlag != 0)
                .ToArray());
        }

        // Special vault permissions of the logged-in user (e.g. 11 = get latest version).
        public bool GetLoggedInUserSVPermission(int lPermission)
        {
            return Read(d => d.FindUser(UserId)?.VaultPerms.Contains(lPermission) ?? false);
        }
    }
}
