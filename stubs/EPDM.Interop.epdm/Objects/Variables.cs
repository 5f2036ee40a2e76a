// Stand-in for the vault client API: variables, their values per file, and the batch update.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EPDM.Interop.EPDMResultCode;

namespace EPDM.Interop.epdm.Server
{
    // EdmUtil_VariableMgr / EdmUtil_Var.
    internal class VariableMgrObject : IEdmVariableMgr7
    {
        private readonly EdmVault5Class vault;

        public VariableMgrObject(EdmVault5Class vault)
        {
            this.vault = vault;
        }

        // By id (int) or name (string); null when no variable has it (e.g. id 0 of a control without one).
        public IEdmVariable5 GetVariable(ref object poIDorName)
        {
            object key = poIDorName is string ? poIDorName : (object)Convert.ToInt32(poIDorName ?? 0);
            int id = vault.Read(d => d.FindVariable(key)?.Id ?? 0);
            return id == 0 ? null : new VariableObject(vault, id);
        }
    }

    // DB-backed: keeps only the vault and its id.
    internal class VariableObject : IEdmVariable5
    {
        private readonly EdmVault5Class vault;
        private readonly int id;

        public VariableObject(EdmVault5Class vault, int id)
        {
            this.vault = vault;
            this.id = id;
        }

        public int ID
        {
            get { return id; }
        }

        public EdmObjectType ObjectType
        {
            get { return EdmObjectType.EdmObject_Variable; }
        }

        public IEdmVault5 Vault
        {
            get { return vault; }
        }

        public string Name
        {
            get { return Data(v => v.Name); }
        }

        // 1 unique, 2 mandatory, 4 version-free.
        public int Flags
        {
            get { return Data(v => v.Flags); }
        }

        public EdmVariableType VariableType
        {
            get { return Data(v => TypeOf(v)); }
        }

        // NoType for no variable; a type the enum does not name is read as text.
        internal static EdmVariableType TypeOf(VariableData v)
        {
            EdmVariableType type;
            if (v == null)
            {
                return EdmVariableType.EdmVarType_NoType;
            }
            return Enum.TryParse("EdmVarType_" + v.Type, out type) ? type : EdmVariableType.EdmVarType_Text;
        }

        private T Data<T>(Func<VariableData, T> query)
        {
            return vault.Read(d =>
            {
                VariableData v = d.FindVariable(id);
                if (v == null)
                {
                    Errors.Throw(EdmResultErrorCodes_e.E_EDM_VARIABLE_NOT_FOUND);
                }
                return query(v);
            });
        }
    }

    // The variable values of one file (IEdmFile5.GetEnumeratorVariable): those of its latest version
    // (as edited while checked out) per configuration ("" or "@" = the file itself), version-free
    // ones from the file.
    internal class EnumeratorVariableObject : IEdmEnumeratorVariable9, IEdmEnumeratorVariable10
    {
        // The date format code handed out by GetVersionVars: the stand-in keeps dates as yyyy-MM-dd.
        private const int IsoDateFormat = 120;

        private readonly EdmVault5Class vault;
        private readonly int fileId;

        public EnumeratorVariableObject(EdmVault5Class vault, int fileId)
        {
            this.vault = vault;
            this.fileId = fileId;
        }

        // The value as its type (int, double, DateTime, bool, string); null when unset.
        public void GetVar(string bsVarName, string bsCfgName, out object poRetValue)
        {
            poRetValue = Value(bsVarName, bsCfgName, (d, f, v) => d.GetVarValue(f, 0, bsCfgName, v));
        }

        public void GetVar2(string bsVarName, string bsCfgName, int lFolderID, out object poRetValue)
        {
            GetVar(bsVarName, bsCfgName, out poRetValue);
        }

        // The value as stored text (numbers invariant, dates yyyy-MM-dd, booleans 1/0); null when unset.
        public void GetVarAsText(string bsVarName, string bsCfgName, int lFolderID, out object poRetValue)
        {
            poRetValue = Value(bsVarName, bsCfgName, (d, f, v) => d.GetVarText(f, 0, bsCfgName, v));
        }

        // The names of the variables set in a version (0 = latest), its configurations and the date format.
        public void GetVersionVars(int lVersion, int lFolderID, out object[] ppoRetVars, out string[] ppoRetConfs, ref EdmGetVarData poRetDat)
        {
            object[] names = null;
            string[] configs = null;
            vault.Read(d =>
            {
                FileData file = FileOps.Find(d, fileId);
                VersionData version = file.GetVersion(lVersion);
                if (version == null)
                {
                    Errors.Throw(EdmResultErrorCodes_e.E_EDM_INVALID_REVISION_NUMBER);
                }
                names = version.Variables.Values.SelectMany(m => m.Keys)
                    .Concat(file.VersionFreeVariables.Values.SelectMany(m => m.Keys))
                    .Distinct().Select(i => d.FindVariable(i)).Where(v => v != null).Select(v => (object)v.Name).ToArray();
                configs = version.Configurations.ToArray();
                return true;
            });
            ppoRetVars = names;
            ppoRetConfs = configs;
            poRetDat.mlDateFmt = IsoDateFormat;
        }

        // Values are written by the batch update straight to the vault: nothing to flush.
        public void CloseFile(bool bFlush)
        {
        }

        private object Value(string name, string config, Func<VaultData, FileData, VariableData, object> get)
        {
            return vault.Read(d =>
            {
                FileData file = FileOps.Find(d, fileId);
                VariableData v = d.FindVariable(name ?? "");
                if (v == null)
                {
                    Errors.Throw(EdmResultErrorCodes_e.E_EDM_VARIABLE_NOT_FOUND);
                }
                return get(d, file, v);
            });
        }
    }

    // EdmUtil_BatchUpdate: SetVar queues values, CommitUpdate writes them in one go and answers an
    // error per value it refused. A value of a version-free variable goes to the file; any other
    // needs the file checked out by the user and goes to the file's pending values (the latest
    // ones as edited), which its check-in makes the next version.
    internal class BatchUpdateObject : IEdmBatchUpdate2
    {
        private readonly EdmVault5Class vault;
        private readonly List<Update> updates = new List<Update>();

        private class Update
        {
            public int FileId;
            public int VariableId;
            public object Value;
            public string Configuration;
        }

        public BatchUpdateObject(EdmVault5Class vault)
        {
            this.vault = vault;
        }

        public void SetVar(int lFileID, int lVariableID, ref object poValue, string bsConfiguration, int lEdmBatchFlags)
        {
            updates.Add(new Update { FileId = lFileID, VariableId = lVariableID, Value = poValue, Configuration = bsConfiguration });
        }

        // Returns the number of values written.
        public int CommitUpdate(out EdmBatchError2[] ppoErrors, object poCallback)
        {
            List<EdmBatchError2> errors = new List<EdmBatchError2>();
            int userId = vault.UserId;
            int written = vault.Write(d =>
            {
                int count = 0;
                foreach (Update u in updates)
                {
                    int code = Apply(d, u, userId);
                    if (code != 0)
                    {
                        errors.Add(new EdmBatchError2 { mlErrorCode = code, mlVariableID = u.VariableId });
                    }
                    else
                    {
                        count++;
                    }
                }
                return count;
            });
            updates.Clear();
            ppoErrors = errors.ToArray();
            return written;
        }

        // Writes one value; answers 0 or the error code.
        private static int Apply(VaultData d, Update u, int userId)
        {
            FileData file = d.FileById(u.FileId);
            VariableData v = d.FindVariable(u.VariableId);
            if (file == null)
            {
                return (int)EdmResultErrorCodes_e.E_EDM_INVALID_FILE_ID;
            }
            if (v == null)
            {
                return (int)EdmResultErrorCodes_e.E_EDM_VARIABLE_NOT_FOUND;
            }
            if (v.VersionFree ? !d.HasFolderRight(userId, file.FolderId, RightEditVersionFree) : file.LockedByUserId != userId)
            {
                return (int)(v.VersionFree ? EdmResultErrorCodes_e.E_EDM_PERMISSION_DENIED : EdmResultErrorCodes_e.E_EDM_FILE_NOT_LOCKED_BY_YOU);
            }
            string text;
            try
            {
                text = v.ToText(Normalize(v, u.Value));
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                return (int)EdmResultErrorCodes_e.E_EDM_INVALID_TYPE;
            }
            if (text == null && v.Mandatory)
            {
                return (int)EdmResultErrorCodes_e.E_EDM_MISSING_MANDATORY_VALUE;
            }
            if (text != null && v.Unique && d.Files.Exists(f => f.Id != file.Id && HasValue(d, f, v, text)))
            {
                return (int)EdmResultErrorCodes_e.E_EDM_VALUE_NOT_UNIQUE;
            }
            d.SetVarValue(file, 0, u.Configuration, v, text);
            return 0;
        }

        // Folder right to edit version-free variables.
        private const int RightEditVersionFree = 1048576;

        // Client values to what the store converts: dates given as text in the user's culture,
        // single-precision numbers by their shortest text.
        private static object Normalize(VariableData v, object value)
        {
            if (value is float)
            {
                return double.Parse(((float)value).ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            }
            DateTime date;
            if (v.Type == "Date" && value is string && !string.IsNullOrEmpty((string)value)
                && DateTime.TryParse((string)value, CultureInfo.CurrentCulture, DateTimeStyles.None, out date))
            {
                return date;
            }
            return value;
        }

        private static bool HasValue(VaultData d, FileData f, VariableData v, string text)
        {
            VersionData latest = f.GetVersion(0);
            IEnumerable<Dictionary<int, string>> maps = v.VersionFree
                ? f.VersionFreeVariables.Values
                : (latest == null ? Enumerable.Empty<Dictionary<int, string>>() : latest.Variables.Values);
            string value;
            return maps.Any(m => m.TryGetValue(v.Id, out value) && VaultData.Same(value, text));
        }
    }
}
