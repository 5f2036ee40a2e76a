/*
 * A result type plus the vault objects it reports, starting with an empty list.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    using System.Collections.Generic;
    
    public class VaultModifiedObjectsList
    {
        public VaultModifiedObjectsList()
        {
            Models = new List<ObjectInfo>();
        }

        public ResultType ResultType { get; set; }

        public List<ObjectInfo> Models { get; set; }
    }
}
