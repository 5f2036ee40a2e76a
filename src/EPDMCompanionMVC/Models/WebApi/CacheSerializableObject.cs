/*
 * Pairs one file with a set of related files; the set's duplicate check uses FileInfo equality.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    using System.Collections.Generic;

    public class CacheSerializableObject
    {
        public FileInfoExtended Key { get; set; }

        public HashSet<FileInfoExtended> Value { get; set; }
    }
}
