// Stand-in for the vault client API: users and groups. DB-backed: each keeps only the vault and its id.
using System;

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
            get { throw Todo.NotDone(); }
        }

        public EdmObjectType ObjectType
        {
            get { return EdmObjectType.EdmObject_User; }
        }

        public IEdmVault5 Vault
        {
            get { return vault; }
        }

        public bool HasSysRightEx(EdmSysPerm eEdmSysPerm)
        {
            throw Todo.NotDone();
        }

        public void GetGroupMemberships(out object[] ppoGroups)
        {
            throw Todo.NotDone();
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
            get { throw Todo.NotDone(); }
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
