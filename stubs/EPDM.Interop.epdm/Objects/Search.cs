// Stand-in for the vault client API: search and its results.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using EPDM.Interop.EPDMResultCode;

namespace EPDM.Interop.epdm.Server
{
    // A search over the files and folders below a start folder. Conditions are ANDed; a condition
    // on several variables holds when one of them matches. A value matches as the vault's search
    // text does: "quoted" is the whole value exactly, anything else a part of it, with * or % for
    // any run of characters, ? or _ for one character and [c] for a literal c; case is ignored.
    // Variable names may be given quoted; "_Name" is the file or folder name and "0" any variable.
    internal class SearchObject : IEdmSearch5, IEdmSearch6, IEdmSearch9
    {
        private class Condition
        {
            public List<string> Names;
            public Regex Value;
        }

        private readonly EdmVault5Class vault;
        private int startFolderId;
        private bool findFiles;
        private bool findFolders;
        private bool findLocked;
        private bool findUnlocked;
        private bool recursive;
        private bool allVersions;
        private Regex contentWord;
        private readonly List<Condition> conditions = new List<Condition>();
        private List<IEdmSearchResult5> results;
        private int next;

        public SearchObject(EdmVault5Class vault)
        {
            this.vault = vault;
            Clear();
        }

        // The root folder until one is set.
        public int StartFolderID
        {
            get { return startFolderId != 0 ? startFolderId : vault.RootFolderID; }
            set { startFolderId = value; }
        }

        public bool FindFiles
        {
            set { findFiles = value; }
        }

        public bool FindFolders
        {
            set { findFolders = value; }
        }

        public bool FindLockedFiles
        {
            set { findLocked = value; }
        }

        public bool FindUnlockedFiles
        {
            set { findUnlocked = value; }
        }

        public bool Recursive
        {
            set { recursive = value; }
        }

        // A variable by id or name.
        public void AddVariable(ref object poVarIDorName, ref object poValue)
        {
            object idOrName = poVarIDorName;
            VariableData variable = vault.Read(d => d.FindVariable(idOrName is string ? (object)Unquote((string)idOrName) : Convert.ToInt32(idOrName)));
            if (variable == null)
            {
                Errors.Throw(EdmResultErrorCodes_e.E_EDM_VARIABLE_NOT_FOUND);
            }
            conditions.Add(new Condition { Names = new List<string> { variable.Name }, Value = Pattern(Convert.ToString(poValue)) });
        }

        public void AddMultiVariableCondition(string[] pbsVariableNames, string bsValue)
        {
            conditions.Add(new Condition { Names = (pbsVariableNames ?? new string[0]).Select(Unquote).ToList(), Value = Pattern(bsValue) });
        }

        // Edmstk_AllVersions: bool, search every version (else the latest only); Edmstk_ContentWord:
        // a text the file's contents must hold.
        public void SetToken(EdmSearchToken eToken, object oValue)
        {
            // Any token other than these two is silently ignored in this stub, unlike the vault's
            // search, which also takes the other EdmSearchToken values (such as name and
            // recursion) through SetToken.
            switch (eToken)
            {
                case EdmSearchToken.Edmstk_AllVersions:
                    allVersions = Convert.ToBoolean(oValue);
                    break;
                case EdmSearchToken.Edmstk_ContentWord:
                    string word = Convert.ToString(oValue);
                    contentWord = string.IsNullOrEmpty(word) ? null : Pattern(word);
                    break;
            }
        }

        // Back to the defaults: files only, locked and unlocked, recursive, latest versions.
        public void Clear()
        {
            startFolderId = 0;
            findFiles = true;
            findFolders = false;
            findLocked = true;
            findUnlocked = true;
            recursive = true;
            allVersions = false;
            contentWord = null;
            conditions.Clear();
            results = null;
        }

        // Runs the search; null when nothing is found.
        public IEdmSearchResult5 GetFirstResult()
        {
            results = Run();
            next = 0;
            return GetNextResult();
        }

        // Null after the last result.
        public IEdmSearchResult5 GetNextResult()
        {
            if (results == null || next >= results.Count)
            {
                return null;
            }
            return results[next++];
        }

        private List<IEdmSearchResult5> Run()
        {
            int userId = vault.UserId;
            int startId = StartFolderID;
            return vault.Read(d =>
            {
                if (d.FolderById(startId) == null)
                {
                    Errors.Throw(EdmResultErrorCodes_e.E_EDM_FOLDER_NOT_FOUND);
                }
                List<FolderData> scope = new List<FolderData> { d.FolderById(startId) };
                for (int i = 0; i < scope.Count && (recursive || i == 0); i++)
                {
                    scope.AddRange(d.SubFolders(scope[i].Id));
                }
                scope = scope.Where(f => d.HasFolderRight(userId, f.Id, (int)EdmRightFlags.EdmRight_See)).ToList();

                List<IEdmSearchResult5> found = new List<IEdmSearchResult5>();
                if (findFolders && contentWord == null)
                {
                    foreach (FolderData folder in scope.Where(f => f.Id != startId && conditions.All(c => MatchesName(c, f.Name))))
                    {
                        found.Add(new SearchResultObject(vault, folder.Id, folder.ParentId));
                    }
                }
                if (findFiles)
                {
                    foreach (FolderData folder in scope.Where(f => recursive || f.Id == startId))
                    {
                        foreach (FileData file in d.FilesIn(folder.Id).Where(f => f.IsLocked ? findLocked : findUnlocked))
                        {
                            VersionData version = (allVersions ? file.Versions.AsEnumerable().Reverse() : new[] { file.GetVersion(0) })
                                .FirstOrDefault(v => v != null && Matches(d, file, v));
                            if (version != null)
                            {
                                found.Add(new FileSearchResultObject(vault, file.Id, folder.Id, version.No));
                            }
                        }
                    }
                }
                return found;
            });
        }

        private bool Matches(VaultData d, FileData file, VersionData version)
        {
            if (contentWord != null && !contentWord.IsMatch(ContentText(d, version)))
            {
                return false;
            }
            return conditions.All(c => MatchesName(c, file.Name) || c.Names.Any(n => VariableValues(d, file, version, n).Any(v => c.Value.IsMatch(v))));
        }

        private static bool MatchesName(Condition c, string name)
        {
            return c.Names.Contains("_Name") && c.Value.IsMatch(name);
        }

        // The values of a variable (or of all, for "0") in every configuration of the version,
        // with the file's version-free values.
        private static IEnumerable<string> VariableValues(VaultData d, FileData file, VersionData version, string name)
        {
            VariableData variable = name == "0" || name == "_Name" ? null : d.FindVariable(name);
            if (variable == null && name != "0")
            {
                return new string[0];
            }
            return version.Variables.Values.Concat(file.VersionFreeVariables.Values)
                .SelectMany(map => map.Where(kv => variable == null || kv.Key == variable.Id).Select(kv => kv.Value));
        }

        private static string ContentText(VaultData d, VersionData version)
        {
            string path = version.ContentFile == null ? null : d.ContentFilePath(version);
            return path != null && File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "";
        }

        // A name given as "name" (with \" and \\ escapes) loses its quotes.
        private static string Unquote(string name)
        {
            string n = (name ?? "").Trim();
            if (n.Length >= 2 && n.StartsWith("\"") && n.EndsWith("\""))
            {
                n = n.Substring(1, n.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\");
            }
            return n;
        }

        // The search text as a case-blind pattern (see the class comment).
        internal static Regex Pattern(string text)
        {
            string t = (text ?? "").Trim();
            if (t.Length > 2 && t.StartsWith("\"") && t.EndsWith("\""))
            {
                return new Regex("^" + Regex.Escape(t.Substring(1, t.Length - 2)) + "$", RegexOptions.IgnoreCase);
            }
            StringBuilder pattern = new StringBuilder();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (c == '[' && i + 2 < t.Length && t[i + 2] == ']')
                {
                    pattern.Append(Regex.Escape(t[i + 1].ToString()));
                    i += 2;
                }
                else if (c == '*' || c == '%')
                {
                    pattern.Append(".*");
                }
                else if (c == '?' || c == '_')
                {
                    pattern.Append('.');
                }
                else
                {
                    pattern.Append(Regex.Escape(c.ToString()));
                }
            }
            return new Regex(pattern.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }

    // A found folder; DB-backed by its id and parent folder.
    internal class SearchResultObject : IEdmSearchResult5, IEdmSearchResult6
    {
        private readonly EdmVault5Class vault;
        private readonly int id;
        private readonly int parentFolderId;

        public SearchResultObject(EdmVault5Class vault, int id, int parentFolderId)
        {
            this.vault = vault;
            this.id = id;
            this.parentFolderId = parentFolderId;
        }

        public int ID
        {
            get { return id; }
        }

        public EdmObjectType ObjectType
        {
            get { return EdmObjectType.EdmObject_Folder; }
        }

        public int ParentFolderID
        {
            get { return parentFolderId; }
        }

        public string Name
        {
            get { return vault.Read(d => d.FolderById(id).Name); }
        }

        public string Path
        {
            get { return vault.Read(d => d.FolderLocalPath(id)); }
        }

        // The local folder's date (folders have no versions).
        public object FileDate
        {
            get
            {
                string path = Path;
                return Directory.Exists(path) ? Directory.GetLastWriteTime(path) : DateTime.MinValue;
            }
        }

        public int FileSize
        {
            get { return 0; }
        }

        public long FileSize2
        {
            get { return 0; }
        }

        public int LockedByUserID
        {
            get { return 0; }
        }

        public string LockedByUserName
        {
            get { return ""; }
        }

        public string StateName
        {
            get { return ""; }
        }

        public int Version
        {
            get { return 0; }
        }
    }

    // A found file: the file object itself (the product code asks a result for IEdmFile5), seen
    // in the folder it was found in and at the version that matched.
    internal class FileSearchResultObject : FileObject, IEdmSearchResult5, IEdmSearchResult6
    {
        private readonly int folderId;
        private readonly int versionNo;

        public FileSearchResultObject(EdmVault5Class vault, int id, int folderId, int versionNo)
            : base(vault, id)
        {
            this.folderId = folderId;
            this.versionNo = versionNo;
        }

        public int ParentFolderID
        {
            get { return folderId; }
        }

        public string Path
        {
            get { return GetLocalPath(folderId); }
        }

        public object FileDate
        {
            get { return Data(f => f.GetVersion(versionNo).Date.ToLocalTime()); }
        }

        public int FileSize
        {
            get { return (int)FileSize2; }
        }

        public long FileSize2
        {
            get { return Data(f => f.GetVersion(versionNo).Size); }
        }

        public string LockedByUserName
        {
            get { return vault.Read(d => d.FindUser(d.FileById(ID).LockedByUserId)?.Name ?? ""); }
        }

        public string StateName
        {
            get { return vault.Read(d => d.StateById(d.FileById(ID).StateId)?.Name ?? ""); }
        }

        public int Version
        {
            get { return versionNo; }
        }
    }
}
