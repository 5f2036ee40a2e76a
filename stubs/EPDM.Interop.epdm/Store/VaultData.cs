// Stand-in for the vault server's database: the plain data of one vault (users, groups, folders,
// files with versions, variables, cards, workflows, BOM layouts, column sets, history), saved as
// JSON by VaultStore. Ids share one counter (NextId), so an id names one object of any kind.
namespace EPDM.Interop.epdm.Server
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using Newtonsoft.Json;

    public partial class VaultData
    {
        public string Name;
        public string Id;                          // guid string
        public bool SupportsWindowsAuth;
        public bool SupportsWindowsAutoLogin;
        public int NextId = 1;
        public int RootFolderId;

        public List<UserData> Users = new List<UserData>();
        public List<GroupData> Groups = new List<GroupData>();
        public List<FolderData> Folders = new List<FolderData>();
        public List<FileData> Files = new List<FileData>();
        public List<VariableData> Variables = new List<VariableData>();
        public List<CardData> Cards = new List<CardData>();
        public List<WorkflowData> Workflows = new List<WorkflowData>();
        public List<BomLayoutData> BomLayouts = new List<BomLayoutData>();
        public List<BomData> Boms = new List<BomData>();
        public List<ColumnSetData> ColumnSets = new List<ColumnSetData>();
        public List<HistoryEvent> History = new List<HistoryEvent>();

        /// <summary>The local view folder (ends with the vault name); set by VaultStore on load.</summary>
        [JsonIgnore] public string RootPath;

        /// <summary>The folder of the version contents; set by VaultStore on load.</summary>
        [JsonIgnore] public string ContentPath;

        public int NewId()
        {
            return NextId++;
        }

        /// <summary>True when two value maps hold the same values (a missing value counts as none).</summary>
        public static bool SameVars(Dictionary<string, Dictionary<int, string>> a, Dictionary<string, Dictionary<int, string>> b)
        {
            Func<Dictionary<string, Dictionary<int, string>>, IEnumerable<string>> flat = maps => maps
                .SelectMany(c => c.Value.Where(v => !string.IsNullOrEmpty(v.Value)).Select(v => c.Key.ToLowerInvariant() + "\n" + v.Key + "\n" + v.Value))
                .OrderBy(x => x, StringComparer.Ordinal);
            return flat(a).SequenceEqual(flat(b));
        }

        /// <summary>A copy of a version's values (empty for none).</summary>
        public static Dictionary<string, Dictionary<int, string>> CopyVars(VersionData version)
        {
            return version == null ? new Dictionary<string, Dictionary<int, string>>()
                : version.Variables.ToDictionary(c => c.Key, c => new Dictionary<int, string>(c.Value));
        }
    }

    public class UserData
    {
        public int Id;
        public string Name;
        public string Password;
        public string FullName;
        public string Initials;
        public string Email;
        public bool Enabled = true;
        public int SysPerms;                       // EdmSysPerm flags; -1 = all
        public List<int> VaultPerms = new List<int>();   // special vault permissions (e.g. 11 = get latest version)
    }

    public class GroupData
    {
        public int Id;
        public string Name;
        public string Description;
        public int SysPerms;
        public List<int> MemberIds = new List<int>();
    }

    /// <summary>A right mask held by one user or group (Id) on a folder or state.</summary>
    public class RightData
    {
        public int Id;
        public int Flags;
    }

    public class FolderData
    {
        public int Id;
        public int ParentId;                       // 0 for the root folder
        public string Name;                        // "" for the root folder
        public List<RightData> Rights = new List<RightData>();
    }

    public class FileData
    {
        public int Id;
        public int FolderId;
        public string Name;
        public List<int> SharedFolderIds = new List<int>();
        public int WorkflowId;
        public int StateId;
        public DateTime StateDate;                 // UTC, last state change
        public int LockedByUserId;                 // 0 = checked in
        public string LockedOnMachine;
        public int LockedInFolderId;
        public string LockPath;
        public DateTime LockDate;
        public int LocalVersion;                   // version of the local view copy, 0 = none
        public List<VersionData> Versions = new List<VersionData>();
        public List<RevisionData> Revisions = new List<RevisionData>();
        /// <summary>Version-free variable values: configuration -> variable id -> value.</summary>
        public Dictionary<string, Dictionary<int, string>> VersionFreeVariables = new Dictionary<string, Dictionary<int, string>>();
        /// <summary>Versioned values set while the file is checked out (configuration -> variable id -> value): the
        /// latest values as the user edits them, which the check-in makes the next version; null when none.</summary>
        public Dictionary<string, Dictionary<int, string>> PendingVariables;
        public List<ApprovalData> Approvals = new List<ApprovalData>();   // parallel transition votes

        [JsonIgnore] public bool IsLocked { get { return LockedByUserId != 0; } }
        [JsonIgnore] public int LatestVersionNo { get { return Versions.Count == 0 ? 0 : Versions[Versions.Count - 1].No; } }
        /// <summary>True when the file lies in the folder or is shared into it.</summary>
        public bool IsIn(int folderId)
        {
            return FolderId == folderId || SharedFolderIds.Contains(folderId);
        }

        /// <summary>Drawings are told by their extension.</summary>
        [JsonIgnore] public bool IsDrawing { get { return Name.EndsWith(".slddrw", StringComparison.OrdinalIgnoreCase); } }

        public VersionData GetVersion(int no)
        {
            if (no <= 0)
            {
                return Versions.Count == 0 ? null : Versions[Versions.Count - 1];
            }
            return Versions.Find(v => v.No == no);
        }

        /// <summary>The latest version for a user holding the "get latest version" permission; for others the latest
        /// released one (given a revision), or the latest when none was released.</summary>
        public int HighestAccessibleVersion(bool getLatest)
        {
            return getLatest ? LatestVersionNo
                : Revisions.Select(r => r.Version).Where(v => GetVersion(v) != null).DefaultIfEmpty(LatestVersionNo).Max();
        }
    }

    public class VersionData
    {
        public int No;
        public DateTime Date;                      // UTC
        public int UserId;
        public string Comment;
        public string ContentFile;                 // blob name under content/
        public long Size;
        public int StateId;
        public List<string> Configurations = new List<string>();
        public string ActiveConfiguration;         // empty = the first configuration
        /// <summary>Configuration ("@" for files without configurations) -> variable id -> value (invariant text).</summary>
        public Dictionary<string, Dictionary<int, string>> Variables = new Dictionary<string, Dictionary<int, string>>();
        public List<ReferenceData> References = new List<ReferenceData>();

        /// <summary>The listed configuration ActiveConfiguration names, else the first one; null for a file without configurations.</summary>
        [JsonIgnore]
        public string ActiveConfigurationName
        {
            get
            {
                return Configurations.FirstOrDefault(c => c != "@" && VaultData.Same(c, ActiveConfiguration))
                    ?? Configurations.FirstOrDefault(c => c != "@");
            }
        }

        /// <summary>The references of one configuration (empty or "@" = the active one; all of them for a file without configurations).</summary>
        public IEnumerable<ReferenceData> ReferencesIn(string configuration)
        {
            if (string.IsNullOrEmpty(configuration) || configuration == "@")
            {
                configuration = ActiveConfigurationName;
                if (configuration == null)
                {
                    return References;
                }
            }
            return References.FindAll(r => string.IsNullOrEmpty(r.ParentConfiguration) || VaultData.Same(r.ParentConfiguration, configuration));
        }
    }

    public class RevisionData
    {
        public string Name;
        public int Version;
        public DateTime Date;
        public int UserId;
    }

    public class ReferenceData
    {
        public int FileId;
        public int Version;                        // 0 = latest
        public string Configuration;
        public string ParentConfiguration;         // the referencing file's configuration it belongs to; empty = all
        public int Quantity = 1;
    }

    public class ApprovalData
    {
        public int TransitionId;
        public int UserId;
        public DateTime Date;
    }

    public class VariableData
    {
        public int Id;
        public string Name;
        public string Type;                        // Text, Int, Float, Date, Bool (EdmVarType_ suffix)
        public bool VersionFree;
        public bool Mandatory;
        public bool Unique;

        /// <summary>The IEdmVariable5.Flags bits the product reads: 1 unique, 2 mandatory, 4 version-free.</summary>
        [JsonIgnore]
        public int Flags
        {
            get { return (Unique ? 1 : 0) | (Mandatory ? 2 : 0) | (VersionFree ? 4 : 0); }
        }

        /// <summary>Stored text to a boxed value of the variable's type (int, double, DateTime, bool, string); null if empty.</summary>
        public object ToValue(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            CultureInfo ci = CultureInfo.InvariantCulture;
            switch (Type)
            {
                case "Int":
                    int i;
                    return int.TryParse(text, NumberStyles.Integer, ci, out i) ? (object)i : null;
                case "Float":
                    double d;
                    return double.TryParse(text, NumberStyles.Float, ci, out d) ? (object)d : null;
                case "Date":
                    DateTime dt;
                    return DateTime.TryParse(text, ci, DateTimeStyles.None, out dt) ? (object)dt : null;
                case "Bool":
                    return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
                default:
                    return text;
            }
        }

        /// <summary>A value of any type to the stored invariant text; throws FormatException if it does not fit the type.</summary>
        public string ToText(object value)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }
            CultureInfo ci = CultureInfo.InvariantCulture;
            string s = Convert.ToString(value, ci);
            if (s.Length == 0)
            {
                return null;
            }
            switch (Type)
            {
                case "Int":
                    return (value is string ? int.Parse(s, NumberStyles.Integer, ci) : Convert.ToInt32(value, ci)).ToString(ci);
                case "Float":
                    return (value is string ? double.Parse(s, NumberStyles.Float, ci) : Convert.ToDouble(value, ci)).ToString("R", ci);
                case "Date":
                    DateTime dt = value is DateTime ? (DateTime)value : DateTime.Parse(s, ci);
                    return dt.ToString(dt.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-ddTHH:mm:ss", ci);
                case "Bool":
                    bool b = value is bool ? (bool)value : (s == "1" || s == "-1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase));
                    return b ? "1" : "0";
                default:
                    return s;
            }
        }
    }

    public class CardData
    {
        public int Id;
        public string Name;
        public int FolderId;                       // 0 = all folders
        public List<string> Extensions = new List<string>();   // without dot, lower case
        public int Webview = 1;
        public List<CardControlData> Controls = new List<CardControlData>();
    }

    public class CardControlData
    {
        public int Id;
        public string Type;                        // EdmCardControl_ suffix: EditableText, ComboBox, EditDropdown, EditableCombobox, ListBox, Checkbox, DateBox, RadioButton, Tab, Frame
        public string Name;                        // caption; a tab's page names joined by '\n'
        public string Label;
        public int VariableId;                     // 0 = no variable
        public List<string> ListValues = new List<string>();
        public int ParentId;                       // tab or frame holding the control, 0 = card
        public int PageNo;                         // page of the parent tab
        public bool ReadOnly;
        public bool MultiLine;
        public bool UpdatesAllConfigurations;
        public bool ShowInWeb = true;
        public int ControlledByVariableId;         // the variable whose value drives the control, 0 = none
        public bool TabControlledByUserName;       // a tab whose pages are named after users: each sees his own
        public bool TabControlledByGroupName;      // a tab whose pages are named after groups: each sees his groups'
        public Dictionary<string, List<string>> ListsByValue = new Dictionary<string, List<string>>();   // list per value of the driving variable
        public string Min;                         // validation bounds, empty = none
        public string Max;
        public int X;
        public int Y;
        public int Width;
        public int Height;
    }

    public class WorkflowData
    {
        public int Id;
        public string Name;
        public int InitialStateId;
        public List<StateData> States = new List<StateData>();
        public List<TransitionData> Transitions = new List<TransitionData>();
    }

    public class StateData
    {
        public int Id;
        public string Name;
        public string IconName;
        public List<RightData> Rights = new List<RightData>();   // 0x4000000 = comment required to leave
    }

    public class TransitionData
    {
        public int Id;
        public string Name;
        public string Description;
        public int FromStateId;
        public int ToStateId;
        public bool Parallel;
        public int RequiredApprovals;              // parallel transitions only
        public bool CommentRequired;
        public bool AuthRequired;                  // the user's password is asked again
        public string RevisionIncrement;           // non-empty: a new revision name is given ("next" = A, B, ...)
        public List<int> PermittedIds = new List<int>();   // users/groups allowed; empty = everyone
    }

    public class BomLayoutData
    {
        public int Id;
        public string Name;
        public int Type;                           // EdmBomType value
        public int DisplayType;
        public int RefVersion;
        public List<int> VisibleToIds = new List<int>();   // users/groups; empty = everyone
        public List<BomColumnData> Columns = new List<BomColumnData>();
    }

    public class BomColumnData
    {
        public int Id;
        public string Name;
        public string Type;                        // FileName, Quantity, Variable, Date, ...
        public int VariableId;
        public int Width = 100;
        public bool Hidden;
        public bool ReadOnly;
    }

    /// <summary>A saved (named) BOM of a file.</summary>
    public class BomData
    {
        public int Id;
        public string Name;
        public int FileId;
        public int Type;                           // EdmBomType value
        public int LayoutId;
        public int Version;
    }

    public class ColumnSetData
    {
        public string Name;
        public List<ListColumnData> Columns = new List<ListColumnData>();
    }

    public class ListColumnData
    {
        public string Name;
        public int ColType;                        // EdmColType value: 0 variable, 1 name, 2 size, 3 date, 4 version, 6 state, 7 locked by, 8 locked in
        public int VariableId;
        public int Width = 100;
    }

    public class HistoryEvent
    {
        public int FileId;
        public int FolderId;
        public string Type;                        // Added, CheckedIn, StateChanged, Revision, Renamed, Moved, Deleted, Get
        public int UserId;
        public DateTime Date;                      // UTC
        public string Comment;
        public int Version;
        public int StateFromId;
        public int StateToId;
        public int TransitionId;
        public string Details;
    }
}
