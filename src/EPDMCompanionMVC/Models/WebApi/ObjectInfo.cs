/*
 * General vault object details: identity, size, version, state, path and lock flags.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    using System;

    public class ObjectInfo
    {
        /// <summary>
        /// Uses -1 as the unset value for Id, Version, StateId, ParentFolderId and LockedBy, and an
        /// empty string for text, so a new instance is recognisably unfilled.
        /// </summary>
        public ObjectInfo()
        {
            Id = -1;
            Name = string.Empty;
            Size = 0;
            ModifiedDate = DateTime.MinValue;
            Version = -1;
            State = string.Empty;
            ParentFolderId = -1;
            Path = string.Empty;
            StateId = -1;
            Type = ObjectType.File;
            IsLocked = 0;
            LockedBy = -1;
            IsShared = 0;
            IsToolbox = 0;
            IsDeleted = 0;
        }

        public int Id { get; set; }

        public string Name { get; set; }

        public long Size { get; set; }

        public DateTime ModifiedDate { get; set; }

        public int Version { get; set; }

        public string State { get; set; }

        public int StateId { get; set; }

        public int ParentFolderId { get; set; }

        public string Path { get; set; }

        public ObjectType Type { get; set; }

        /// <summary>
        /// The lock, share, toolbox and deleted flags are ints that start at 0, not bools.
        /// </summary>
        public int IsLocked { get; set; }

        public int LockedBy { get; set; }

        public int IsShared { get; set; }

        public int IsToolbox { get; set; }

        public int IsDeleted { get; set; }
    }
}
