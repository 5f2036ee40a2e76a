// Stand-in for the vault client API: versions, revisions and the history utility.
using System;
using System.Collections.Generic;
using System.Linq;

namespace EPDM.Interop.epdm.Server
{
    // One version of a file; DB-backed by file id and version number (0 = the latest).
    internal class VersionObject : IEdmVersion5, IEdmVersion7
    {
        private readonly EdmVault5Class vault;
        private readonly int fileId;
        private readonly int versionNo;

        public VersionObject(EdmVault5Class vault, int fileId, int versionNo)
        {
            this.vault = vault;
            this.fileId = fileId;
            this.versionNo = versionNo;
        }

        public int VersionNo
        {
            get { return Data(v => v.No); }
        }

        public string Comment
        {
            get { return Data(v => v.Comment ?? ""); }
        }

        // The check-in date, in local time.
        public object FileDate
        {
            get { return Data(v => v.Date.ToLocalTime()); }
        }

        public bool HasRevision
        {
            get { return Revisions().Count > 0; }
        }

        public IEdmPos5 GetFirstRevisionPosition()
        {
            return new PosObject(Revisions().Select(name => (object)new RevisionObject(name)).ToList());
        }

        public IEdmRevision5 GetNextRevision(IEdmPos5 poPos)
        {
            return (IEdmRevision5)PosObject.Next(poPos);
        }

        // The names of the revisions set on this version, oldest first.
        private List<string> Revisions()
        {
            return vault.Read(d =>
            {
                FileData file = d.FileById(fileId);
                int no = file.GetVersion(versionNo).No;
                return file.Revisions.Where(r => r.Version == no).OrderBy(r => r.Date).Select(r => r.Name).ToList();
            });
        }

        private T Data<T>(Func<VersionData, T> query)
        {
            return vault.Read(d =>
            {
                VersionData version = d.FileById(fileId)?.GetVersion(versionNo);
                if (version == null)
                {
                    Errors.Throw(EPDM.Interop.EPDMResultCode.EdmResultErrorCodes_e.E_EDM_INVALID_REVISION_NUMBER);
                }
                return query(version);
            });
        }
    }

    // A revision is known by its name.
    internal class RevisionObject : IEdmRevision5
    {
        private readonly string name;

        public RevisionObject(string name)
        {
            this.name = name;
        }

        public string Name
        {
            get { return name; }
        }
    }

    // The history utility (EdmUtil_History): the events of the files added to it.
    internal class HistoryObject : IEdmHistory, IEdmHistory5
    {
        // Event kinds (EdmHistoryItem2.meType) by the store's event type.
        private static readonly string[] EventTypes = { "Added", "CheckedIn", "StateChanged", "Revision", "Renamed", "Moved", "Deleted", "Get" };

        private readonly EdmVault5Class vault;
        private readonly List<int> fileIds = new List<int>();

        public HistoryObject(EdmVault5Class vault)
        {
            this.vault = vault;
        }

        public void AddFile(int lFileID)
        {
            if (!fileIds.Contains(lFileID))
            {
                fileIds.Add(lFileID);
            }
        }

        // The events of the added files, file by file, oldest first; EdmHistFlags_State asks for
        // the state changes only (a file's first state counts from when it was added).
        public void GetHistory(out EdmHistoryItem[] ppoRetHistory, int lEdmHistoryFlags)
        {
            bool stateOnly = (lEdmHistoryFlags & (int)EdmHistoryFlags.EdmHistFlags_State) != 0;
            ppoRetHistory = Events()
                .Where(e => !stateOnly || e.Type == "StateChanged" || e.Type == "Added")
                .OrderBy(e => fileIds.IndexOf(e.FileId)).ThenBy(e => e.Date)
                .Select(e => new EdmHistoryItem { mlFileID = e.FileId, moDate = e.Date.ToLocalTime() })
                .ToArray();
        }

        // All events of the added files (the flags -1 ask for every kind), newest first.
        public void GetSortedHistory2(ref EdmHistoryItem2[] ppoRetHistory, int lEdmHistoryFlags)
        {
            ppoRetHistory = vault.Read(d => Events(d)
                .OrderByDescending(e => e.Date)
                .Select(e => new EdmHistoryItem2
                {
                    mbsComment = e.Comment ?? "",
                    mbsDetails = Details(d, e),
                    mbsUserName = d.FindUser(e.UserId)?.Name ?? "",
                    meType = Array.IndexOf(EventTypes, e.Type) + 1,
                    mlVersion = e.Version,
                    moDate = e.Date.ToLocalTime()
                })
                .ToArray());
        }

        // An English sentence for the event (the stand-in knows no other language).
        public string GetEventDescription2(ref EdmHistoryItem2 poHistoryItem, EdmLangCode eLanguage)
        {
            string details = poHistoryItem.mbsDetails;
            switch (poHistoryItem.meType > 0 && poHistoryItem.meType <= EventTypes.Length ? EventTypes[poHistoryItem.meType - 1] : "")
            {
                case "Added": return "Added version " + poHistoryItem.mlVersion;
                case "CheckedIn": return "Checked in version " + poHistoryItem.mlVersion;
                case "StateChanged": return "Changed state: " + details;
                case "Revision": return "Revision " + details + " set on version " + poHistoryItem.mlVersion;
                case "Renamed": return "Renamed: " + details;
                case "Moved": return "Moved: " + details;
                case "Deleted": return "Deleted";
                case "Get": return "Got version " + poHistoryItem.mlVersion;
                default: return details;
            }
        }

        private List<HistoryEvent> Events()
        {
            return vault.Read(d => Events(d));
        }

        private List<HistoryEvent> Events(VaultData d)
        {
            return d.History.Where(e => fileIds.Contains(e.FileId)).ToList();
        }

        // A state change names its transition and states; other events keep their own details.
        private static string Details(VaultData d, HistoryEvent e)
        {
            if (e.Type == "StateChanged" && string.IsNullOrEmpty(e.Details))
            {
                WorkflowData wf;
                TransitionData transition = d.TransitionById(e.TransitionId, out wf);
                string from = d.StateById(e.StateFromId)?.Name ?? "";
                string to = d.StateById(e.StateToId)?.Name ?? "";
                return (transition != null ? transition.Name + " (" : "(") + from + " -> " + to + ")";
            }
            return e.Details ?? "";
        }
    }
}
