// Stand-in for the vault server's database: lookups over one vault's data (users and rights,
// folder and file paths in the local view, variable values, cards, workflows, history).
namespace EPDM.Interop.epdm.Server
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public partial class VaultData
    {
        // ---- users and groups ----

        /// <summary>A user by id (int) or by name (string, any case); null if none.</summary>
        public UserData FindUser(object nameOrId)
        {
            if (nameOrId is int)
            {
                return Users.Find(u => u.Id == (int)nameOrId);
            }
            string name = Convert.ToString(nameOrId);
            return Users.Find(u => Same(u.Name, name));
        }

        public GroupData FindGroup(object nameOrId)
        {
            if (nameOrId is int)
            {
                return Groups.Find(g => g.Id == (int)nameOrId);
            }
            string name = Convert.ToString(nameOrId);
            return Groups.Find(g => Same(g.Name, name));
        }

        public List<GroupData> GroupsOf(int userId)
        {
            return Groups.Where(g => g.MemberIds.Contains(userId)).ToList();
        }

        /// <summary>The user's id and the ids of his groups (for right lookups).</summary>
        public List<int> HolderIds(int userOrGroupId)
        {
            List<int> ids = new List<int> { userOrGroupId };
            ids.AddRange(GroupsOf(userOrGroupId).Select(g => g.Id));
            return ids;
        }

        /// <summary>System rights of a user: his own OR those of his groups (-1 = all).</summary>
        public int SysPermsOf(int userId)
        {
            UserData u = FindUser(userId);
            int perms = u == null ? 0 : u.SysPerms;
            foreach (GroupData g in GroupsOf(userId))
            {
                perms |= g.SysPerms;
            }
            return perms;
        }

        /// <summary>True when the list of users and groups names no one, or names the user or one of his groups.</summary>
        public bool IsOpenTo(List<int> ids, int userId)
        {
            return ids.Count == 0 || HolderIds(userId).Exists(id => ids.Contains(id));
        }

        public bool HasSysPerm(int userId, int perm)
        {
            return (SysPermsOf(userId) & perm) == perm;
        }

        // ---- folders and rights ----

        public FolderData FolderById(int id)
        {
            return Folders.Find(f => f.Id == id);
        }

        public FolderData RootFolder
        {
            get { return FolderById(RootFolderId); }
        }

        public List<FolderData> SubFolders(int folderId)
        {
            return Folders.Where(f => f.ParentId == folderId && f.Id != folderId).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>The sub-folder of parentId with that name (any case); null if none.</summary>
        public FolderData SubFolder(int parentId, string name)
        {
            return Folders.Find(f => f.ParentId == parentId && f.Id != parentId && Same(f.Name, name));
        }

        /// <summary>A folder and all folders below it, in the store's order.</summary>
        public List<FolderData> FoldersBelow(int folderId)
        {
            return Folders.Where(f => IsInFolder(f.Id, folderId)).ToList();
        }

        /// <summary>The folder and the folders above it, up to the root.</summary>
        public IEnumerable<FolderData> Ancestors(int folderId)
        {
            for (FolderData f = FolderById(folderId); f != null; f = f.ParentId == 0 ? null : FolderById(f.ParentId))
            {
                yield return f;
            }
        }

        /// <summary>True if folderId is ancestorId or lies below it.</summary>
        public bool IsInFolder(int folderId, int ancestorId)
        {
            return Ancestors(folderId).Any(f => f.Id == ancestorId);
        }

        /// <summary>Rights of a user (with his groups) or a group on a folder, inherited from the folders above (OR).</summary>
        public int FolderRightsOf(int userOrGroupId, int folderId)
        {
            List<int> holders = HolderIds(userOrGroupId);
            return Ancestors(folderId).SelectMany(f => f.Rights).Where(r => holders.Contains(r.Id)).Aggregate(0, (a, r) => a | r.Flags);
        }

        public bool HasFolderRight(int userId, int folderId, int mask)
        {
            return (FolderRightsOf(userId, folderId) & mask) == mask;
        }

        /// <summary>The folder's path below the root, '/'-separated ("" for the root).</summary>
        public string FolderRelPath(int folderId)
        {
            List<string> parts = new List<string>();
            for (FolderData f = FolderById(folderId); f != null && f.ParentId != 0; f = FolderById(f.ParentId))
            {
                parts.Insert(0, f.Name);
            }
            return string.Join("/", parts);
        }

        /// <summary>The folder's path in the local view (native separators).</summary>
        public string FolderLocalPath(int folderId)
        {
            string rel = FolderRelPath(folderId);
            return rel.Length == 0 ? RootPath : Path.Combine(RootPath, rel.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// The '/'-separated part of a local-view path below the root, "" for the root itself, null
        /// when the path is not in the local view. Accepts '\' and '/', any case, with or without
        /// the leading separator.
        /// </summary>
        public string RelPathOf(string path)
        {
            if (path == null)
            {
                return null;
            }
            string p = Norm(path);
            string root = Norm(RootPath);
            if (string.Equals(p, root, StringComparison.OrdinalIgnoreCase))
            {
                return "";
            }
            if (p.Length > root.Length && p[root.Length] == '/' && p.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                return p.Substring(root.Length + 1);
            }
            return null;
        }

        public FolderData FolderByRelPath(string rel)
        {
            FolderData folder = RootFolder;
            foreach (string part in Norm(rel ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                folder = SubFolder(folder.Id, part);
                if (folder == null)
                {
                    return null;
                }
            }
            return folder;
        }

        /// <summary>A folder by its local-view path; null if none.</summary>
        public FolderData FolderByPath(string path)
        {
            string rel = RelPathOf(path);
            return rel == null ? null : FolderByRelPath(rel);
        }

        /// <summary>The sub-folder of parentId with that name, made (data and directory) if missing.</summary>
        public FolderData EnsureFolder(int parentId, string name)
        {
            FolderData folder = SubFolder(parentId, name);
            if (folder == null)
            {
                folder = new FolderData { Id = NewId(), ParentId = parentId, Name = name };
                Folders.Add(folder);
            }
            Directory.CreateDirectory(FolderLocalPath(folder.Id));
            return folder;
        }

        // ---- files ----

        public FileData FileById(int id)
        {
            return Files.Find(f => f.Id == id);
        }

        /// <summary>Files in a folder, those shared into it included.</summary>
        public List<FileData> FilesIn(int folderId)
        {
            return Files.Where(f => f.IsIn(folderId)).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public FileData FileInFolder(int folderId, string name)
        {
            return Files.Find(f => f.IsIn(folderId) && Same(f.Name, name));
        }

        /// <summary>The drawings whose latest version references one of the files.</summary>
        public IEnumerable<FileData> DrawingsOf(ICollection<int> fileIds)
        {
            return Files.Where(f => f.IsDrawing && f.GetVersion(0) != null && f.GetVersion(0).References.Any(r => fileIds.Contains(r.FileId)));
        }

        /// <summary>A file by its local-view path, with the folder it was found in; null if none.</summary>
        public FileData FileByPath(string path, out FolderData folder)
        {
            folder = null;
            string rel = RelPathOf(path);
            if (string.IsNullOrEmpty(rel))
            {
                return null;
            }
            int cut = rel.LastIndexOf('/');
            FolderData parent = FolderByRelPath(cut < 0 ? "" : rel.Substring(0, cut));
            FileData file = parent == null ? null : FileInFolder(parent.Id, rel.Substring(cut + 1));
            if (file != null)
            {
                folder = parent;
            }
            return file;
        }

        /// <summary>The file's path in the local view of a folder (its own folder when folderId is 0).</summary>
        public string FileLocalPath(FileData file, int folderId = 0)
        {
            return Path.Combine(FolderLocalPath(folderId == 0 ? file.FolderId : folderId), file.Name);
        }

        /// <summary>The path of the file's local copy in a folder (0 = its own); null when there is none.</summary>
        public string LocalCopyPath(FileData file, int folderId)
        {
            string local = FileLocalPath(file, folderId);
            return file.LocalVersion > 0 && File.Exists(local) ? local : null;
        }

        /// <summary>The path of a version's content blob.</summary>
        public string ContentFilePath(VersionData version)
        {
            return Path.Combine(ContentPath, version.ContentFile);
        }

        /// <summary>Stores bytes as the content of a new or existing version and sets its size.</summary>
        public void WriteContent(FileData file, VersionData version, byte[] bytes)
        {
            version.ContentFile = file.Id + "_" + version.No;
            Directory.CreateDirectory(ContentPath);
            string target = ContentFilePath(version);
            File.WriteAllBytes(target + ".tmp", bytes);
            if (File.Exists(target))
            {
                File.Delete(target);
            }
            File.Move(target + ".tmp", target);
            version.Size = bytes.LongLength;
        }

        public byte[] ReadContent(FileData file, int versionNo)
        {
            VersionData v = file.GetVersion(versionNo);
            return v == null || v.ContentFile == null ? null : File.ReadAllBytes(ContentFilePath(v));
        }

        /// <summary>Copies a version (0 = latest) into the local view (dated as the version) and records it as the local version.</summary>
        public string CopyToLocal(FileData file, int versionNo, int folderId = 0)
        {
            VersionData v = file.GetVersion(versionNo);
            string target = FileLocalPath(file, folderId);
            CopyVersionTo(v, target);
            file.LocalVersion = v.No;
            return target;
        }

        /// <summary>Copies a version's content to a file path (replacing a file there, read-only or not), dated as the version.</summary>
        public void CopyVersionTo(VersionData version, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
            if (File.Exists(target))
            {
                File.SetAttributes(target, FileAttributes.Normal);
            }
            File.Copy(ContentFilePath(version), target, true);
            File.SetLastWriteTimeUtc(target, version.Date);
        }

        // ---- variables ----

        /// <summary>A variable by id (int) or name (string, any case); null if none.</summary>
        public VariableData FindVariable(object idOrName)
        {
            if (idOrName is int)
            {
                return Variables.Find(v => v.Id == (int)idOrName);
            }
            string name = Convert.ToString(idOrName);
            return Variables.Find(v => Same(v.Name, name));
        }

        /// <summary>The value map of one configuration (version-free values live on the file; edits of a checked-out
        /// file go to its pending values until the check-in, while reads see the checked-in ones); created when asked to.</summary>
        public Dictionary<int, string> VarMap(FileData file, int versionNo, string config, bool versionFree, bool create)
        {
            if (create && !versionFree && versionNo <= 0 && file.PendingVariables == null)
            {
                file.PendingVariables = CopyVars(file.GetVersion(0));
            }
            Dictionary<string, Dictionary<int, string>> maps = versionFree
                ? file.VersionFreeVariables
                : (create && versionNo <= 0 ? file.PendingVariables : file.GetVersion(versionNo)?.Variables);
            if (maps == null)
            {
                return null;
            }
            string key = string.IsNullOrEmpty(config) ? "@" : config;
            string found = maps.Keys.FirstOrDefault(k => Same(k, key));
            if (found == null && !create && key == "@")
            {
                found = maps.Keys.FirstOrDefault();
            }
            if (found != null)
            {
                return maps[found];
            }
            if (!create)
            {
                return null;
            }
            Dictionary<int, string> map = new Dictionary<int, string>();
            maps[key] = map;
            return map;
        }

        /// <summary>A variable's stored text in a version (0 = latest) and configuration ("" or "@" = file level); null if unset.</summary>
        public string GetVarText(FileData file, int versionNo, string config, VariableData variable)
        {
            Dictionary<int, string> map = VarMap(file, versionNo, config, variable.VersionFree, false);
            string text;
            return map != null && map.TryGetValue(variable.Id, out text) ? text : null;
        }

        /// <summary>A variable's value boxed as its type (int, double, DateTime, bool, string); null if unset.</summary>
        public object GetVarValue(FileData file, int versionNo, string config, VariableData variable)
        {
            return variable.ToValue(GetVarText(file, versionNo, config, variable));
        }

        /// <summary>Sets (or clears, with null) a variable in a version (0 = latest) and configuration.</summary>
        public void SetVarValue(FileData file, int versionNo, string config, VariableData variable, object value)
        {
            Dictionary<int, string> map = VarMap(file, versionNo, config, variable.VersionFree, true);
            string text = variable.ToText(value);
            if (text == null)
            {
                map.Remove(variable.Id);
            }
            else
            {
                map[variable.Id] = text;
            }
        }

        // ---- cards ----

        /// <summary>The card for a file extension in a folder: one made for the folder (or a folder above) first, else one for all folders.</summary>
        public CardData CardFor(int folderId, string extension)
        {
            string ext = (extension ?? "").TrimStart('.').ToLowerInvariant();
            List<CardData> cards = Cards.Where(c => c.Extensions.Exists(e => Same(e.TrimStart('.'), ext))).ToList();
            return Ancestors(folderId).Select(f => cards.Find(c => c.FolderId == f.Id)).FirstOrDefault(c => c != null)
                ?? cards.Find(c => c.FolderId == 0);
        }

        // ---- workflows ----

        public WorkflowData WorkflowById(int id)
        {
            return Workflows.Find(w => w.Id == id);
        }

        public StateData StateById(int id)
        {
            WorkflowData wf;
            return StateById(id, out wf);
        }

        public StateData StateById(int id, out WorkflowData workflow)
        {
            foreach (WorkflowData w in Workflows)
            {
                StateData s = w.States.Find(x => x.Id == id);
                if (s != null)
                {
                    workflow = w;
                    return s;
                }
            }
            workflow = null;
            return null;
        }

        /// <summary>A state by id (int) or name (string, any case), in one workflow or (null) in any; null if none.</summary>
        public StateData FindState(object idOrName, WorkflowData within = null)
        {
            IEnumerable<StateData> states = within == null ? Workflows.SelectMany(w => w.States) : within.States;
            return states.FirstOrDefault(s => idOrName is int ? s.Id == (int)idOrName : Same(s.Name, idOrName as string));
        }

        public TransitionData TransitionById(int id, out WorkflowData workflow)
        {
            workflow = Workflows.Find(w => w.Transitions.Exists(t => t.Id == id));
            return workflow?.Transitions.Find(t => t.Id == id);
        }

        public List<TransitionData> TransitionsFrom(int stateId)
        {
            WorkflowData wf;
            StateData state = StateById(stateId, out wf);
            return state == null ? new List<TransitionData>() : wf.Transitions.Where(t => t.FromStateId == stateId).ToList();
        }

        public bool MayUseTransition(TransitionData transition, int userId)
        {
            return IsOpenTo(transition.PermittedIds, userId);
        }

        /// <summary>State rights of a user (with his groups) or a group on one state.</summary>
        public int StateRightsOf(int userOrGroupId, int stateId)
        {
            StateData s = StateById(stateId);
            List<int> holders = HolderIds(userOrGroupId);
            return s == null ? 0 : s.Rights.Where(r => holders.Contains(r.Id)).Aggregate(0, (a, r) => a | r.Flags);
        }

        // ---- history ----

        public HistoryEvent AddHistory(FileData file, string type, int userId, string comment)
        {
            HistoryEvent e = new HistoryEvent
            {
                FileId = file == null ? 0 : file.Id,
                FolderId = file == null ? 0 : file.FolderId,
                Type = type,
                UserId = userId,
                Date = DateTime.UtcNow,
                Comment = comment,
                Version = file == null ? 0 : file.LatestVersionNo,
                StateToId = file == null ? 0 : file.StateId
            };
            History.Add(e);
            return e;
        }

        // ---- helpers ----

        public static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A path with '/' separators and no leading or trailing separator.</summary>
        public static string Norm(string path)
        {
            return (path ?? "").Replace('\\', '/').Trim('/');
        }
    }
}
