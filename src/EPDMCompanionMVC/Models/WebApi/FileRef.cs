/*
 * Models a file's reference tree: each node holds a file, flags and warnings, and lists child
 * nodes of its own type. A generic variant lets the node carry any file type that has a
 * parameterless constructor.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    using System.Collections.Generic;

    public class FileRef
    {
        /// <summary>
        /// Starts each node with a fresh file, no references and no warnings, so the lists can be
        /// added to at once.
        /// </summary>
        public FileRef()
        {
            File = new FileInfo();
            IsCyclic = false;
            IsToolbox = 0;
            ObjectType = PweObjectType.ObjType_NoObject;
            References = new List<FileRef>();
            Warnings = new List<BaseWarningModel>();
        }

        public FileInfo File { get; set; }

        public bool IsCyclic { get; set; }

        public int IsToolbox { get; set; }

        public PweObjectType ObjectType { get; set; }

        public List<BaseWarningModel> Warnings { get; set; }

        /// <summary>
        /// Child references form the tree recursively; IsCyclic marks a node involved in a cycle,
        /// and a walk over References has to stop there.
        /// </summary>
        public List<FileRef> References { get; set; }

        /// <summary>
        /// Declared inside the class, so it is distinct from FileRef&lt;T&gt;.PweObjectType despite
        /// identical values; converting between them needs a cast.
        /// </summary>
        public enum PweObjectType
        {
            ObjType_NoObject = 0,
            ObjType_File = 1,
            ObjType_InternalComponent = 2,
            ObjType_SavedBOM = 3,
            ObjType_Item = 4,
            ObjType_CutListItem = 5
        }
    }

    /// <summary>
    /// The new() constraint lets the constructor create File itself; unlike the non-generic class,
    /// this variant has no IsCyclic flag.
    /// </summary>
    public class FileRef<T> where T : new()
    {
        public FileRef()
        {
            File = new T();
            IsToolbox = 0;
            ObjectType = PweObjectType.ObjType_NoObject;
            References = new List<FileRef<T>>();
            Warnings = new List<BaseWarningModel>();
        }

        public T File { get; set; }

        public int IsToolbox { get; set; }

        public PweObjectType ObjectType { get; set; }

        public List<BaseWarningModel> Warnings { get; set; }

        public List<FileRef<T>> References { get; set; }

        /// <summary>
        /// A separate nested enum for each closed generic type, with the same numbers as the
        /// non-generic one.
        /// </summary>
        public enum PweObjectType
        {
            ObjType_NoObject = 0,
            ObjType_File = 1,
            ObjType_InternalComponent = 2,
            ObjType_SavedBOM = 3,
            ObjType_Item = 4,
            ObjType_CutListItem = 5
        }
    }
}
