// Stand-in for the vault client API: users and groups. DB-backed: each keeps only the vault and its id.
using System;
using System.Linq;
using EPDM.Interop.EPDMResultCode;

namespace EPDM.Interop.epdm.Server
{
    internal class UserObject : IEdmUser5, IEdmUser7, IEdmUser10
    {
        private readonly EdmVault5Class vault;
        private readonly int id;

        public UserObject(EdmVault5Class vault, int id)
        {
            this.vault = vault;
            this.id = id;
        }

        public int ID
        {
            get { return id; }
        }

        public string Name
        {
            get { return Data(u => u.Name); }
        }

        public EdmObjectType ObjectType
        {
            get { return EdmObjectType.EdmObject_User; }
        }

        public IEdmVault5 Vault
        {
            get { return vault; }
        }

        // The user's own system rights or those of one of his groups.
        public bool HasSysRightEx(EdmSysPerm eEdmSysPerm)
        {
            return vault.Read(d => d.HasSysPerm(id, (int)eEdmSysPerm));
        }

        public void GetGroupMemberships(out object[] ppoGroups)
        {
            ppoGroups = vault.Read(d => d.GroupsOf(id).Select(g => (object)new GroupObject(vault, g.Id)).ToArray());
        }

        private T Data<T>(Func<UserData, T> get)
        {
            return vault.Read(d =>
            {
                UserData u = d.FindUser(id);
                if (u == null)
                {
                    throw Errors.Create(EdmResultErrorCodes_e.E_EDM_INVALID_ID);
                }
                return get(u);
            });
        }
    }

    internal class GroupObject : IEdmUserGroup8
    {
        private readonly EdmVault5Class vault;
        private readonly int id;

        public GroupObject(EdmVault5Class vault, int id)
        {
            this.vault = vault;
            this.id = id;
        }

        public int ID
        {
            get { return id; }
        }

        public string Name
        {
            get
            {
                return vault.Read(d =>
                {
                    GroupData g = d.FindGroup(id);
                    if (g == null)
                    {
                        throw Errors.Create(EdmResultErrorCodes_e.E_EDM_GROUP_NOT_FOUND);
                    }
                    return g.Name;
                });
            }
        }

        public EdmObjectType ObjectType
        {
            get { return EdmObjectType.EdmObject_UserGroup; }
        }

        public IEdmVault5 Vault
        {
            get { return vault; }
        }
    }
}
