// Stand-in for the vault client API: reference-tree nodes and the result items of batch operations.
using System;
using System.Collections.Generic;
using System.Linq;
using EPDM.Interop.EdmInternal;

namespace EPDM.Interop.epdm.Server
{
    // A node of IEdmFile5.GetReferenceTree; DB-backed by file and folder id. A node knows the
    // version it shows (0 = the latest), the configuration its link names and the files above it
    // (so a loop in the references ends).
    internal class ReferenceObject : IEdmReference10
    {
        private readonly EdmVault5Class vault;
        private readonly int fileId;
        private readonly int folderId;
        private readonly int version;
        private readonly string configuration;
        private readonly HashSet<int> above;

        public ReferenceObject(EdmVault5Class vault, int fileId, int folderId, int version = 0)
            : this(vault, fileId, folderId, version, "", new HashSet<int>())
        {
        }

        private ReferenceObject(EdmVault5Class vault, int fileId, int folderId, int version, string configuration, HashSet<int> above)
        {
            this.vault = vault;
            this.fileId = fileId;
            this.folderId = folderId;
            this.version = version;
            this.configuration = configuration ?? "";
            this.above = above;
        }

        public int FileID
        {
            get { return fileId; }
        }

        // The store holds no internal components, so no node carries EdmRef_Item.
        public int EdmRefFlags
        {
            get { return 0; }
        }

        public IEdmFile5 File
        {
            get { return new FileObject(vault, fileId); }
        }

        public string FoundPath
        {
            get { return File.GetLocalPath(folderId); }
        }

        public bool IsLocked
        {
            get { return File.IsLocked; }
        }

        public IEdmUser5 LockedByUser
        {
            get { return File.LockedByUser; }
        }

        public string Name
        {
            get { return File.Name; }
        }

        // The version the node shows.
        public int VersionLocal
        {
            get { return vault.Read(d => d.FileById(fileId).GetVersion(version)?.No ?? 0); }
        }

        public string ReferencedConfiguration
        {
            get { return configuration; }
        }

        // The files the node's version references in a configuration, one node per reference: the
        // filter given, else the configuration the node's link names ("" for the top node = all).
        public IEdmPos5 GetFirstChildPosition(ref string pbsProjectName, bool bIsTopLevel, bool bShowExtRefs, int lEdmRefFlags, string bsConfigFilter = "")
        {
            HashSet<int> path = new HashSet<int>(above) { fileId };
            string filter = string.IsNullOrEmpty(bsConfigFilter) ? configuration : bsConfigFilter;
            return new PosObject(vault.Read(d =>
            {
                VersionData v = d.FileById(fileId).GetVersion(version);
                List<object> children = new List<object>();
                foreach (ReferenceData r in v == null ? new List<ReferenceData>() : v.ReferencesIn(filter))
                {
                    FileData child = d.FileById(r.FileId);
                    if (child != null && !path.Contains(child.Id))
                    {
                        children.Add(new ReferenceObject(vault, child.Id, child.FolderId, r.Version, r.Configuration, path));
                    }
                }
                return children;
            }));
        }

        public object GetNextChild(IEdmPos5 poPos)
        {
            return PosObject.Next(poPos);
        }

        // The files whose latest version references the node's file ("where used"), one node per
        // configuration of the node's file used (ReferencedConfiguration names it).
        public IEdmPos5 GetFirstParentPosition(ref string pbsProjectName, bool bIsTopLevel, int lEdmRefFlags)
        {
            HashSet<int> path = new HashSet<int>(above) { fileId };
            return new PosObject(vault.Read(d =>
            {
                List<object> parents = new List<object>();
                foreach (FileData parent in d.Files.Where(f => !path.Contains(f.Id)).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                {
                    VersionData latest = parent.GetVersion(0);
                    foreach (string used in latest == null ? new List<string>() : latest.References.Where(x => x.FileId == fileId)
                        .Select(x => x.Configuration ?? "").Distinct(StringComparer.OrdinalIgnoreCase).ToList())
                    {
                        parents.Add(new ReferenceObject(vault, parent.Id, parent.FolderId, 0, used, path));
                    }
                }
                return parents;
            }));
        }

        public object GetNextParent(IEdmPos5 poPos)
        {
            return PosObject.Next(poPos);
        }
    }

    // One item (file) of a batch operation, with its result.
    // One item of a batch's reference tree (check-in, get, change state, ...): a file (or an error)
    // with its properties and its child items. Batches fill it as they build their trees.
    internal class RefItemObject : IEdmRefItem, IEdmRefItemInternal
    {
        private readonly EdmVault5Class vault;
        private readonly int fileId;
        private readonly int folderId;
        private readonly Dictionary<int, object> properties = new Dictionary<int, object>();
        private readonly Dictionary<int, object> internalProperties = new Dictionary<int, object>();

        public RefItemObject(EdmVault5Class vault, int fileId, int folderId)
        {
            this.vault = vault;
            this.fileId = fileId;
            this.folderId = folderId;
            Children = new List<RefItemObject>();
            Drawings = new List<RefItemObject>();
        }

        public int FileId
        {
            get { return fileId; }
        }

        public int FolderId
        {
            get { return folderId; }
        }

        // Child items: referenced files (EdmRef_File = 1) and drawings referencing this one (2).
        public List<RefItemObject> Children { get; private set; }
        public List<RefItemObject> Drawings { get; private set; }

        public RefItemObject Set(EdmRefItemProperty property, object value)
        {
            properties[(int)property] = value;
            return this;
        }

        public RefItemObject SetInternal(int key, object value)
        {
            internalProperties[key] = value;
            return this;
        }

        public object Get(EdmRefItemProperty property)
        {
            object value;
            return properties.TryGetValue((int)property, out value) ? value : null;
        }

        public void GetProperty(EdmRefItemProperty eProperty, out object poValue)
        {
            poValue = Get(eProperty);
        }

        public void GetRefs(EdmRefType eType, out object[] ppoRefs)
        {
            ppoRefs = ((int)eType == 2 ? Drawings : Children).ToArray();
        }

        // Internal keys (1001 cut-list type, 1002 shared); null when not set.
        public void GetPropertyInternal(int lKey, out object poValue)
        {
            internalProperties.TryGetValue(lKey, out poValue);
        }
    }
}
