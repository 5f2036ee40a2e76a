// Stand-in for the vault client API: the vault's search factories.
using System;
using EPDM.Interop.epdm.Server;

namespace EPDM.Interop.epdm
{
    public partial class EdmVault5Class
    {
        public IEdmSearch5 CreateSearch()
        {
            return new SearchObject(this);
        }

        public IEdmSearch9 CreateSearch2()
        {
            return new SearchObject(this);
        }
    }
}
