// Stand-in for the vault client API: workflows, states, transitions and the batch state change.
using System;
using System.Collections.Generic;
using System.Linq;
using EPDM.Interop.EPDMResultCode;

namespace EPDM.Interop.epdm.Server
{
    internal class WorkflowObject : IEdmWorkflow5, IEdmWorkflow6
    {
        private readonly EdmVault5Class vault;
        private readonly int id;

        public WorkflowObject(EdmVault5Class vault, int id)
        {
            this.vault = vault;
            this.id = id;
        }

        public int ID
        {
            get { return id; }
        }

        public string Name
        {
            get { return vault.Read(d => d.WorkflowById(id).Name); }
        }

        public EdmObjectType ObjectType
        {
            get { return EdmObjectType.EdmObject_Workflow; }
        }

        public IEdmVault5 Vault
        {
            get { return vault; }
        }

        // A state of this workflow, by id or by name (any case).
        public IEdmState5 GetState(object oNameOrID)
        {
            StateData state = vault.Read(d => d.FindState(oNameOrID, d.WorkflowById(id)));
            if (state == null)
            {
                Errors.Throw(EdmResultErrorCodes_e.E_EDM_STATE_NOT_FOUND);
            }
            return new StateObject(vault, state.Id);
        }
    }

    internal class StateObject : IEdmState5, IEdmState6
    {
        private readonly EdmVault5Class vault;
        private readonly int id;

        public StateObject(EdmVault5Class vault, int id)
        {
            this.vault = vault;
            this.id = id;
        }

        public int ID
        {
            get { return id; }
        }

        public string Name
        {
            get { return vault.Read(d => d.StateById(id).Name); }
        }

        public EdmObjectType ObjectType
        {
            get { return EdmObjectType.EdmObject_State; }
        }

        public IEdmVault5 Vault
        {
            get { return vault; }
        }

        public string IconName
        {
            get { return vault.Read(d => d.StateById(id).IconName); }
        }

        public int WorkflowID
        {
            get
            {
                return vault.Read(d => { WorkflowData w; d.StateById(id, out w); return w.Id; });
            }
        }

        // The transitions leaving this state (a parallel one also stands for its revoke).
        public IEdmPos5 GetFirstTransitionPosition(bool bIncludeRevoke)
        {
            return new PosObject(vault.Read(d => d.TransitionsFrom(id).ConvertAll(t => (object)new TransitionObject(vault, t.Id))));
        }

        public object GetNextTransition(IEdmPos5 poPos)
        {
            return PosObject.Next(poPos);
        }
    }

    // Its members are implemented explicitly, so that (like a COM object) it shows no properties
    // to a serializer of the model holding it.
    internal class TransitionObject : IEdmTransition10
    {
        private readonly EdmVault5Class vault;
        private readonly int id;

        public TransitionObject(EdmVault5Class vault, int id)
        {
            this.vault = vault;
            this.id = id;
        }

        int IEdmObject5.ID
        {
            get { return id; }
        }

        string IEdmObject5.Name
        {
            get { return Data((d, t) => t.Name); }
        }

        EdmObjectType IEdmObject5.ObjectType
        {
            get { return EdmObjectType.EdmObject_Transition; }
        }

        IEdmVault5 IEdmObject5.Vault
        {
            get { return vault; }
        }

        IEdmState5 IEdmTransition10.FromState
        {
            get { return new StateObject(vault, Data((d, t) => t.FromStateId)); }
        }

        IEdmState5 IEdmTransition10.ToState
        {
            get { return new StateObject(vault, Data((d, t) => t.ToStateId)); }
        }

        // True when the user's password is asked again to run it.
        bool IEdmTransition10.Authentication
        {
            get { return Data((d, t) => t.AuthRequired); }
        }

        EdmTransitionType IEdmTransition10.TransitionType
        {
            get { return Data((d, t) => t.Parallel ? EdmTransitionType.EdmTransType_Parallel : EdmTransitionType.EdmTransType_Normal); }
        }

        // True when the logged-in user (or one of his groups) may run it.
        bool IEdmTransition10.CheckPermission()
        {
            return Data((d, t) => d.MayUseTransition(t, vault.UserId));
        }

        // As CheckPermission, for files in the given folder: the user must also see the folder.
        bool IEdmTransition10.CheckProjectPermission(int lProjectID)
        {
            return Data((d, t) => d.MayUseTransition(t, vault.UserId)
                && d.HasFolderRight(vault.UserId, lProjectID, (int)EdmRightFlags.EdmRight_See));
        }

        // Approvals needed and given so far for a file; the revoke flag is set when the logged-in user
        // has already approved (running it again takes the approval back). -1/-1 when not parallel.
        void IEdmTransition10.GetParallelTransitionInfo(int lDocID, int lProjID, out int plRequired, out int plDone, out bool pbIsRevoke)
        {
            int[] info = Data((d, t) =>
            {
                if (!t.Parallel)
                {
                    return new[] { -1, -1, 0 };
                }
                FileData file = d.FileById(lDocID);
                List<ApprovalData> votes = file == null ? new List<ApprovalData>() : file.Approvals.FindAll(a => a.TransitionId == t.Id);
                return new[] { TransitionRules.Required(t), votes.Count, file != null && TransitionRules.HasApproved(file, t, vault.UserId) ? 1 : 0 };
            });
            plRequired = info[0];
            plDone = info[1];
            pbIsRevoke = info[2] != 0;
        }

        // Nothing is cached: every member reads the vault's data.
        void IEdmTransition10.Refresh()
        {
        }

        private T Data<T>(Func<VaultData, TransitionData, T> query)
        {
            return vault.Read(d =>
            {
                WorkflowData w;
                TransitionData t = d.TransitionById(id, out w);
                if (t == null)
                {
                    Errors.Throw(EdmResultErrorCodes_e.E_EDM_INVALID_WORKFLOW_TRANSITION_ID);
                }
                return query(d, t);
            });
        }
    }

    // The rules of running a transition, shared by the batch state change and the vault's queries.
    internal static class TransitionRules
    {
        // State right: a comment is required to leave the state.
        public const int RightCommentRequired = 0x4000000;

        public static bool CommentRequired(VaultData d, TransitionData t, int userId)
        {
            return t.CommentRequired || (d.StateRightsOf(userId, t.FromStateId) & RightCommentRequired) != 0;
        }

        // The transition of that name leaving the file's current state; null if none (or no file).
        public static TransitionData Find(VaultData d, FileData file, string name)
        {
            return file == null ? null : d.TransitionsFrom(file.StateId).Find(t => VaultData.Same(t.Name, name));
        }

        // Approvals a parallel transition needs.
        public static int Required(TransitionData t)
        {
            return Math.Max(1, t.RequiredApprovals);
        }

        public static bool HasApproved(FileData file, TransitionData t, int userId)
        {
            return file.Approvals.Exists(a => a.TransitionId == t.Id && a.UserId == userId);
        }

        // 0 when the user may run the transition on the file now, else the error code.
        public static int Check(VaultData d, FileData file, TransitionData t, int userId, string comment, bool revoke)
        {
            if (file == null)
            {
                return (int)EdmResultErrorCodes_e.E_EDM_INVALID_FILE_ID;
            }
            if (file.IsLocked)
            {
                return (int)EdmResultErrorCodes_e.E_EDM_FILE_IS_LOCKED;
            }
            if (t == null || (revoke && !(t.Parallel && HasApproved(file, t, userId))))
            {
                return (int)EdmResultErrorCodes_e.E_EDM_INVALID_WORKFLOW_TRANSITION_ID;
            }
            if (!d.MayUseTransition(t, userId))
            {
                return (int)EdmResultErrorCodes_e.E_EDM_PERMISSION_DENIED;
            }
            if (!revoke && string.IsNullOrWhiteSpace(comment) && CommentRequired(d, t, userId))
            {
                return (int)EdmResultErrorCodes_e.E_EDM_COMMENT_NOT_ENTERED;
            }
            return 0;
        }

        // Moves the file along the transition: new state, revision if the transition gives one,
        // history. A parallel transition first collects its approvals.
        public static void Run(VaultData d, FileData file, TransitionData t, int userId, string comment)
        {
            DateTime now = DateTime.UtcNow;
            if (t.Parallel)
            {
                if (!HasApproved(file, t, userId))
                {
                    file.Approvals.Add(new ApprovalData { TransitionId = t.Id, UserId = userId, Date = now });
                }
                if (file.Approvals.Count(a => a.TransitionId == t.Id) < Required(t))
                {
                    return;
                }
            }
            int fromId = file.StateId;
            file.StateId = t.ToStateId;
            file.StateDate = now;
            file.Approvals.Clear();
            VersionData latest = file.GetVersion(0);
            if (latest != null)
            {
                latest.StateId = t.ToStateId;
            }
            HistoryEvent e = d.AddHistory(file, "StateChanged", userId, comment);
            e.StateFromId = fromId;
            e.TransitionId = t.Id;
            e.Date = now;
            if (!string.IsNullOrEmpty(t.RevisionIncrement) && latest != null)
            {
                string last = file.Revisions.Count == 0 ? null : file.Revisions[file.Revisions.Count - 1].Name;
                RevisionData revision = new RevisionData { Name = NextRevision(last), Version = latest.No, Date = now, UserId = userId };
                file.Revisions.Add(revision);
                d.AddHistory(file, "Revision", userId, null).Details = revision.Name;
            }
        }

        // A, B, ... Z, AA, AB, ...: the letter sequence after the last revision name.
        public static string NextRevision(string last)
        {
            if (string.IsNullOrEmpty(last) || !last.All(c => c >= 'A' && c <= 'Z'))
            {
                return "A";
            }
            char[] chars = last.ToCharArray();
            for (int i = chars.Length - 1; i >= 0; i--)
            {
                if (chars[i] != 'Z')
                {
                    chars[i]++;
                    return new string(chars);
                }
                chars[i] = 'A';
            }
            return "A" + new string(chars);
        }

        // Takes the user's approval of a parallel transition back.
        public static void Revoke(FileData file, TransitionData t, int userId)
        {
            file.Approvals.RemoveAll(a => a.TransitionId == t.Id && a.UserId == userId);
        }
    }

    // The batch state change utility (EdmUtil_BatchChangeState): files are added, CreateTree checks
    // each one against the named transition (its result is in the tree's items, 0 = passes) and
    // ChangeState/ChangeState2 moves the files that passed.
    internal class BatchChangeStateObject : IEdmBatchChangeState3, IEdmBatchChangeState4, IEdmBatchChangeState5, IEdmRefItemContainer
    {
        private readonly EdmVault5Class vault;
        private readonly List<EdmSelItem> files = new List<EdmSelItem>();
        private readonly List<RefItemObject> items = new List<RefItemObject>();
        private string comment;
        private string transitionName;
        private bool forRevoke;

        public BatchChangeStateObject(EdmVault5Class vault)
        {
            this.vault = vault;
        }

        public string Comment
        {
            set { comment = value; }
        }

        public void AddFile(int lFileID, int lFolderID)
        {
            if (!files.Exists(f => f.mlDocID == lFileID))
            {
                files.Add(new EdmSelItem { mlDocID = lFileID, mlProjID = lFolderID });
            }
        }

        public bool CreateTree(string bsTransition)
        {
            return BuildTree(bsTransition, false);
        }

        public bool CreateTreeForRevoke(string bsTransition)
        {
            return BuildTree(bsTransition, true);
        }

        // The stand-in has no parent files in a state change tree.
        public void IncludeParentsForRevokeTree(bool bInclude)
        {
        }

        // Without a password: a transition that asks for one fails.
        public void ChangeState(int hParentWnd, EdmCallback poCallback)
        {
            Run(null);
        }

        public void ChangeState2(int hParentWnd, string bsPasswd, EdmCallback poCallback)
        {
            Run(bsPasswd ?? "");
        }

        // Every item of the tree, with its result (EdmRefProp_ErrorCode 0 for a file that passes).
        public void GetItems(EdmRefItemType eType, out object[] ppoItems)
        {
            ppoItems = items.Cast<object>().ToArray();
        }

        private bool BuildTree(string name, bool revoke)
        {
            transitionName = name;
            forRevoke = revoke;
            items.Clear();
            int userId = vault.UserId;
            vault.Read(d =>
            {
                foreach (EdmSelItem sel in files)
                {
                    FileData file = d.FileById(sel.mlDocID);
                    TransitionData t = TransitionRules.Find(d, file, name);
                    int code = TransitionRules.Check(d, file, t, userId, comment, revoke);
                    RefItemObject item = new RefItemObject(vault, sel.mlDocID, sel.mlProjID)
                        .Set(EdmRefItemProperty.EdmRefProp_ID, sel.mlDocID)
                        .Set(EdmRefItemProperty.EdmRefProp_Filename, file == null ? "" : file.Name)
                        .Set(EdmRefItemProperty.EdmRefProp_Path, file == null ? "" : d.FileLocalPath(file, sel.mlProjID))
                        .Set(EdmRefItemProperty.EdmRefProp_State, file == null ? "" : d.StateById(file.StateId)?.Name)
                        .Set(EdmRefItemProperty.EdmRefProp_ErrorCode, code)
                        .Set(EdmRefItemProperty.EdmRefProp_ErrorMessage, code == 0 ? "" : vault.GetErrorMessage(code))
                        .Set(EdmRefItemProperty.EdmRefProp_IsApprovalWarning, false);
                    items.Add(item);
                }
                return true;
            });
            return items.Count > 0;
        }

        // Runs the transition on the files that passed the tree's checks. A transition asking for
        // the password fails as a whole (E_EDM_INVALID_PASSWORD) when it is wrong.
        private void Run(string password)
        {
            if (transitionName == null)
            {
                Errors.Throw(EdmResultErrorCodes_e.E_EDM_INVALID_WORKFLOW_TRANSITION_ID, "The tree was not created.");
            }
            int userId = vault.UserId;
            List<int> passed = items.Where(i => (int)i.Get(EdmRefItemProperty.EdmRefProp_ErrorCode) == 0).Select(i => i.FileId).ToList();
            vault.Write(d =>
            {
                UserData user = d.FindUser(userId);
                foreach (int fileId in passed)
                {
                    FileData file = d.FileById(fileId);
                    TransitionData t = TransitionRules.Find(d, file, transitionName);
                    int code = TransitionRules.Check(d, file, t, userId, comment, forRevoke);
                    if (code != 0)
                    {
                        throw Errors.Create((EdmResultErrorCodes_e)code);
                    }
                    if (forRevoke)
                    {
                        TransitionRules.Revoke(file, t, userId);
                        continue;
                    }
                    if (t.AuthRequired && (password == null || !string.Equals(password, user.Password ?? "", StringComparison.Ordinal)))
                    {
                        throw Errors.Create(EdmResultErrorCodes_e.E_EDM_INVALID_PASSWORD);
                    }
                    TransitionRules.Run(d, file, t, userId, comment);
                }
            });
        }
    }
}
