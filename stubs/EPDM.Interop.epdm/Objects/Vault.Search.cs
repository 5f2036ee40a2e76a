// Stand-in for the vault client API: the vault's search factories.
using System;
using EPDM.Interop.epdm.Server;

namespace EPDM.Interop.epdm
{
    public partial class EdmVault5Class
    {
        public IEdmSearch5 CreateSearch()
        {
            throw Todo.NotDone();
        }

        public IEdmSearch9 CreateSearch2()
        {
            throw Todo.NotDone();
        }
    }
}
