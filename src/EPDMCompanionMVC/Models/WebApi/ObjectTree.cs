/*
 * A short object result that also carries child results, starting with an empty list.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    using System.Collections.Generic;

    public class ObjectTree : ObjectInfoShort
    {
        public IEnumerable<ObjectInfoShort> SubItems { get; set; }

        public ObjectTree()
        {
            SubItems = new List<ObjectInfoShort>();
        }
    }
}
