// Stand-in for the vault client API: bills of materials. Layouts and saved BOMs come from the
// store; a BOM view is built from a file version's reference tree (child file, version,
// configuration, quantity) and the variables the layout's columns name.
using System;
using System.Collections.Generic;
using System.Linq;
using EPDM.Interop.EdmInternal;
using EPDM.Interop.EPDMResultCode;

namespace EPDM.Interop.epdm.Server
{
    // EdmUtil_BomMgr.
    internal class BomMgrObject : IEdmBomMgr, IEdmBomMgr2, IEdmBomMgr4
    {
        private readonly EdmVault5Class vault;

        public BomMgrObject(EdmVault5Class vault)
        {
            this.vault = vault;
        }

        public void GetBomLayouts2(out EdmBomLayout2[] ppoRetLayouts)
        {
            ppoRetLayouts = vault.Read(d => d.BomLayouts.Select(l => new EdmBomLayout2
            {
                mbsLayoutName = l.Name,
                meType = (EdmBomType)l.Type,
                mlLayoutID = l.Id
            }).ToArray());
        }

        // A layout naming no users or groups is open to everyone; else the user or one of his
        // groups must be named. False for an id that names no layout.
        public bool CanSeeBomLayout(int lLayoutID, int lUserID)
        {
            return vault.Read(d =>
            {
                BomLayoutData layout = d.BomLayouts.Find(l => l.Id == lLayoutID);
                return layout != null && d.IsOpenTo(layout.VisibleToIds, lUserID);
            });
        }

        // The layout's stored display type and reference version; a saved BOM's id gives those of
        // the layout it was made with.
        public EdmBomDefaultSetting GetBomDefaultSetting(int lLayoutID)
        {
            BomLayoutData layout = vault.Read(d =>
            {
                BomData saved = d.Boms.Find(b => b.Id == lLayoutID);
                return BomViews.Layout(d, saved != null ? saved.LayoutId : lLayoutID);
            });
            return new EdmBomDefaultSetting { mlBomDisplayType = layout.DisplayType, mlBomRefVersion = layout.RefVersion };
        }
    }

    // A saved BOM (GetObject(EdmObject_BOM)); DB-backed.
    internal class BomObject : IEdmBom, IEdmObject5
    {
        private readonly EdmVault5Class vault;
        private readonly int id;

        public BomObject(EdmVault5Class vault, int id)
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
            get { return vault.Read(d => Saved(d).Name); }
        }

        public EdmObjectType ObjectType
        {
            get { return EdmObjectType.EdmObject_BOM; }
        }

        public IEdmVault5 Vault
        {
            get { return vault; }
        }

        // A saved BOM keeps one version (0 or 1 names it): the as-built BOM of the file version
        // it was saved from (all its configurations' references), with its layout's columns.
        public IEdmBomView GetView(int lVersionNo)
        {
            if (lVersionNo < 0 || lVersionNo > 1)
            {
                Errors.Throw(EdmResultErrorCodes_e.E_EDM_INVALID_REVISION_NUMBER);
            }
            return vault.Read(d =>
            {
                BomData saved = Saved(d);
                FileData file = FileOps.Find(d, saved.FileId);
                return BomViews.Build(d, BomViews.Layout(d, saved.LayoutId), file, saved.Version, "", true, false, false);
            });
        }

        private BomData Saved(VaultData d)
        {
            BomData saved = d.Boms.Find(b => b.Id == id);
            if (saved == null)
            {
                Errors.Throw(EdmResultErrorCodes_e.E_EDM_BOM_NOT_FOUND);
            }
            return saved;
        }
    }

    // The columns and rows of a BOM, taken when the view is made.
    internal class BomViewObject : IEdmBomView
    {
        private readonly EdmBomColumn[] columns;
        private readonly object[] rows;

        public BomViewObject(EdmBomColumn[] columns, object[] rows)
        {
            this.columns = columns;
            this.rows = rows;
        }

        public void GetColumns(out EdmBomColumn[] ppoColumns)
        {
            ppoColumns = (EdmBomColumn[])columns.Clone();
        }

        public void GetRows(out object[] ppoRows)
        {
            ppoRows = (object[])rows.Clone();
        }
    }

    // One BOM row: the component's path, level and type, and its column values keyed by
    // BomViews.Key. A reference to a file no longer in the vault is a dummy row without a path.
    internal class BomCellObject : IEdmBomCell, IEdmBomCell2, IEdmBomCellInternal
    {
        private readonly string path;
        private readonly int treeLevel;
        private readonly int type;
        private readonly int flag;
        private readonly string configuration;
        private readonly Dictionary<string, object> values;
        private readonly HashSet<string> editable;

        public BomCellObject(string path, int treeLevel, int type, int flag, string configuration,
            Dictionary<string, object> values, HashSet<string> editable)
        {
            this.path = path;
            this.treeLevel = treeLevel;
            this.type = type;
            this.flag = flag;
            this.configuration = configuration;
            this.values = values;
            this.editable = editable;
        }

        public int GetTreeLevel()
        {
            return treeLevel;
        }

        public string GetPathName()
        {
            return path;
        }

        // The value of a variable column (lVariableID) or of a column of another kind; null when
        // the row has none. Only variable columns the layout does not lock may be edited.
        public void GetVar(int lVariableID, EdmBomColumnType eColumnType, out object poValue, out object poComputedValue, out string pbsConfiguration, out bool pbReadOnly)
        {
            string key = BomViews.Key(lVariableID, eColumnType);
            values.TryGetValue(key, out poValue);
            poComputedValue = poValue;
            pbsConfiguration = configuration;
            pbReadOnly = !editable.Contains(key);
        }

        // The store keeps no virtual (in-assembly) components.
        public bool IsVirtual()
        {
            return false;
        }

        public int Type
        {
            get { return type; }
        }

        public int Flag
        {
            get { return flag; }
        }
    }

    // Builds BOM views from the store (called inside a read of the vault data).
    internal static class BomViews
    {
        // Column kinds kept in the store, as EdmBomColumnType numbers (1 and 3 are the named
        // file name and date kinds; version and quantity are among the numeric kinds).
        private static readonly Dictionary<string, int> ColumnTypes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "Variable", 0 },
            { "FileName", (int)EdmBomColumnType.EdmBomColumn_FileName },
            { "Version", 2 },
            { "Date", (int)EdmBomColumnType.EdmBomColumn_Date },
            { "Configuration", 4 },
            { "Quantity", 11 }
        };

        // EdmBomColumn.mlFlags bit of a hidden column.
        private const int HiddenColumn = 16;

        // A component of the reference tree.
        private class Row
        {
            public FileData File;              // null: the referenced file is gone
            public VersionData Version;
            public string Configuration;
            public int Quantity;               // per parent, or the total once merged
            public int Total;                  // per top assembly
            public int Level;
            public bool Leaf;
        }

        /// <summary>A layout by id (int) or name (string); E_EDM_BOM_NOT_FOUND when none.</summary>
        public static BomLayoutData Layout(VaultData d, object idOrName)
        {
            BomLayoutData layout = idOrName is int
                ? d.BomLayouts.Find(l => l.Id == (int)idOrName)
                : d.BomLayouts.Find(l => VaultData.Same(l.Name, Convert.ToString(idOrName)));
            if (layout == null)
            {
                Errors.Throw(EdmResultErrorCodes_e.E_EDM_BOM_NOT_FOUND);
            }
            return layout;
        }

        /// <summary>The key of a cell value: the variable for variable columns, else the column kind.</summary>
        public static string Key(int variableId, EdmBomColumnType type)
        {
            return variableId != 0 && type != EdmBomColumnType.EdmBomColumn_FileName ? "v" + variableId : "t" + (int)type;
        }

        /// <summary>
        /// The BOM of a file version (0 = latest) in a configuration ("" = all): its components in tree order with their levels,
        /// each child below its parent (with the references of the child's configuration used), the quantity per parent. As
        /// built takes each child at the version its reference records (latest when it records none), else at its latest version.
        /// Parts only lists each leaf component once with its total quantity; flattened does so for every component.
        /// </summary>
        public static BomViewObject Build(VaultData d, BomLayoutData layout, FileData file, int versionNo,
            string configuration, bool asBuilt, bool partsOnly, bool flattened)
        {
            VersionData version = file.GetVersion(versionNo);
            if (version == null)
            {
                Errors.Throw(EdmResultErrorCodes_e.E_EDM_INVALID_REVISION_NUMBER);
            }
            List<Row> rows = new List<Row>();
            AddChildren(d, version, configuration, 0, 1, asBuilt, new List<int> { file.Id }, rows);
            if (partsOnly || flattened)
            {
                rows = Merge(rows, partsOnly);
            }
            EdmBomColumn[] columns = layout.Columns.Select(c => new EdmBomColumn
            {
                mbsCaption = c.Name,
                meType = ColumnType(c),
                mlColumnID = c.Id,
                mlFlags = c.Hidden ? HiddenColumn : 0,
                mlVariableID = c.VariableId
            }).ToArray();
            HashSet<string> editable = new HashSet<string>(layout.Columns
                .Where(c => !c.ReadOnly && ColumnType(c) == 0 && c.VariableId != 0)
                .Select(c => Key(c.VariableId, 0)));
            object[] cells = rows.Select(r => (object)Cell(d, r, layout, editable)).ToArray();
            return new BomViewObject(columns, cells);
        }

        // Depth first; a file already above in the tree is listed but not opened again.
        private static void AddChildren(VaultData d, VersionData parent, string configuration, int level, int parentTotal, bool asBuilt,
            List<int> ancestors, List<Row> rows)
        {
            foreach (ReferenceData reference in parent.ReferencesIn(configuration))
            {
                FileData child = d.FileById(reference.FileId);
                VersionData version = child == null ? null
                    : (asBuilt && reference.Version > 0 ? child.GetVersion(reference.Version) : null) ?? child.GetVersion(0);
                Row row = new Row
                {
                    File = version == null ? null : child,
                    Version = version,
                    Configuration = reference.Configuration,
                    Quantity = reference.Quantity,
                    Total = parentTotal * reference.Quantity,
                    Level = level,
                    Leaf = version == null || !version.ReferencesIn(reference.Configuration).Any()
                };
                rows.Add(row);
                if (!row.Leaf && !ancestors.Contains(child.Id))
                {
                    ancestors.Add(child.Id);
                    AddChildren(d, version, reference.Configuration, level + 1, row.Total, asBuilt, ancestors, rows);
                    ancestors.RemoveAt(ancestors.Count - 1);
                }
            }
        }

        // One row per component (file, version, configuration) in first-seen order, at level 0,
        // with the summed total quantity; missing files are dropped.
        private static List<Row> Merge(List<Row> rows, bool partsOnly)
        {
            List<Row> merged = new List<Row>();
            foreach (Row row in rows.Where(r => r.File != null && (!partsOnly || r.Leaf)))
            {
                Row same = merged.Find(m => m.File.Id == row.File.Id && m.Version.No == row.Version.No &&
                    VaultData.Same(m.Configuration, row.Configuration));
                if (same != null)
                {
                    same.Quantity += row.Total;
                }
                else
                {
                    merged.Add(new Row
                    {
                        File = row.File, Version = row.Version, Configuration = row.Configuration,
                        Quantity = row.Total, Total = row.Total, Level = 0, Leaf = row.Leaf
                    });
                }
            }
            return merged;
        }

        private static BomCellObject Cell(VaultData d, Row row, BomLayoutData layout, HashSet<string> editable)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            if (row.File == null)
            {
                return new BomCellObject(null, row.Level, (int)EdmFileType.EdmFileType_Unknown,
                    (int)EdmBomCellFlags.EBCF_DUMMY_COMP, row.Configuration, values, editable);
            }
            foreach (BomColumnData column in layout.Columns)
            {
                EdmBomColumnType type = ColumnType(column);
                string key = Key(column.VariableId, type);
                VariableData variable = key.StartsWith("v") ? d.FindVariable(column.VariableId) : null;
                if (variable != null)
                {
                    values[key] = d.GetVarValue(row.File, row.Version.No, row.Configuration, variable);
                    continue;
                }
                switch ((int)type)
                {
                    case (int)EdmBomColumnType.EdmBomColumn_FileName:
                        values[key] = row.File.Name;
                        break;
                    case 2:
                        values[key] = row.Version.No;
                        break;
                    case (int)EdmBomColumnType.EdmBomColumn_Date:
                        values[key] = row.Version.Date.ToLocalTime();
                        break;
                    case 4:
                        values[key] = row.Configuration;
                        break;
                    case 11:
                        values[key] = row.Quantity;
                        break;
                }
            }
            // Drawings are told by their extension, as the file object does.
            int fileType = row.File.IsDrawing
                ? (int)EdmFileType.EdmFileType_SolidWorks_Drawing
                : (int)EdmFileType.EdmFileType_Unknown;
            return new BomCellObject(d.FileLocalPath(row.File), row.Level, fileType, 0, row.Configuration, values, editable);
        }

        private static EdmBomColumnType ColumnType(BomColumnData column)
        {
            int type;
            return (EdmBomColumnType)(ColumnTypes.TryGetValue(column.Type ?? "", out type) ? type : 0);
        }
    }
}
