/*
 * Plain data models that carry BOM data between the BOM service and its callers. They cover the
 * options a file offers (its BOM list, configurations and active configuration), the filter a
 * request sends, and the response holding columns plus rows. BomItem nests through its Children
 * list, so an indented BOM forms a tree, while flat views put every row at the top level with
 * empty Children. BomColumn is built from a PDM column and the vault: it normalizes the caption,
 * resolves a data type and maps the column type to a small code. Row Cells are keyed by the column
 * ID as text, matching BomColumn.mlColumnID.
 */
using System;
using System.Collections.Generic;

namespace EPDMCompanionMVC.Models
{
 

    public class BomOptionsModel
    {
        /// <summary>
        /// Lists start empty, so the empty model that the service returns when a file is missing or
        /// rights are lacking still carries empty Boms and Configs rather than nulls.
        /// </summary>
        public BomOptionsModel()
        {
            Boms = new List<BomInfo>();
            Configs = new List<string>();
        }

        public List<BomInfo> Boms { get; set; }
        public List<string> Configs { get; set; }
        public string ActiveConfig { get; set; }
        public List<string> Versions { get; set; }
    }
    public class BomListResponse
    {
        public BomListResponse()
        {
            Children = new List<BomItem>();
        }
        /// <summary>
        /// Only the columns kept by the service; each row's Cells holds one entry per column listed
        /// here.
        /// </summary>
        public EPDMCompanionMVC.Models.BomColumn[] Columns { get; set; }
        public List<BomItem> Children { get; set; }
        /// <summary>
        /// The request filter as the service leaves it, which can differ from what was sent when
        /// BomFirst applied a layout's default mode and view mode.
        /// </summary>
        public BomFilter Filter { get; set; }
    }
    public class BomFilter
    {
        public BomInfo Bom { get; set; }
        /// <summary>
        /// Holds an SWRefBomRefVersion value as an int; SetDefaultBomFilter picks Viewed when the
        /// layout's reference version is 1 and Released otherwise.
        /// </summary>
        public int Mode { get; set; }
        public string Config { get; set; }
        public string Path { get; set; }
        /// <summary>
        /// Compared as exact strings: "parts" selects parts-only rows, "flattened" a flat view;
        /// other values allow an indented tree for computed and saved BOMs.
        /// </summary>
        public string ViewMode { get; set; }
        /// <summary>
        /// When true, the service overwrites Mode, and ViewMode when the layout sets one, with the
        /// computed BOM layout's default settings.
        /// </summary>
        public bool BomFirst { get; set; }
    }
    public class BomItem
    {
        public BomItem()
        {
            Cells = new Dictionary<string, string>();
            Children = new List<BomItem>();
        }
        /// <summary>
        /// Tree level of the row, set only for computed and saved BOMs and left at 0 for other
        /// types.
        /// </summary>
        public int Ancestry { get; set; }
        /// <summary>
        /// Null marks a dummy component, which the service drops; real rows get an empty string
        /// when PDM reports no path.
        /// </summary>
        public string Path { get; set; }
        /// <summary>
        /// Lower-case extension without the dot, e.g. "Bracket.SLDPRT" gives "sldprt", or
        /// "cutListItem" for weldment and cut-list rows.
        /// </summary>
        public string Type { get; set; }
        /// <summary>
        /// Keyed by column ID as text; a null cell value is stored as an empty string.
        /// </summary>
        public Dictionary<string, string> Cells { get; set; }
        public List<BomItem> Children { get; set; }
        public bool IsVirtualComponent { get; set; }
    }
    public class BomInfo
    {
        public BomInfo()
        {

        }
        public BomInfo(int id, string name, int type)
        {
            Id = id;
            Name = name;
            Type = type;
        }
        public int Id { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
    }
    public class BomColumn
    {
        public enum DataType
        {
            Text,
            Numeric,
            Date
        }
        /// <summary>
        /// Public fields so the column serializes with its caption, data type name, IDs and mapped
        /// type code.
        /// </summary>
        public string mbsCaption;
        public string dataType;
        public int mlColumnID;
        public int mlVariableID;
        /// <summary>
        /// 0 or 1 for the two column types matched in the constructor, -1 for every other type.
        /// </summary>
        public int columnType;
        /// <summary>
        /// Kept so the service can pass the raw column type to GetVar when reading cells, but
        /// excluded from serializers that honor NonSerialized.
        /// </summary>
        [NonSerialized]
        public EPDM.Interop.epdm.EdmBomColumnType edmType;
        public BomColumn(EPDM.Interop.epdm.EdmBomColumn column, EPDM.Interop.epdm.IEdmVault8 vault)
        {
            this.mbsCaption = CapitalizeFirst(column.mbsCaption);
            this.mlColumnID = column.mlColumnID;
            // Stored as the enum name, e.g. "Numeric", rather than its number.
            dataType = GetDataType(column, vault).ToString();
            edmType = column.meType;
            mlVariableID = column.mlVariableID;
            switch (column.meType)
            {
                case (EPDM.Interop.epdm.EdmBomColumnType)11:
                    columnType = 0;
                    break;
                case (EPDM.Interop.epdm.EdmBomColumnType)25:
                    columnType = 1;
                    break;
                default:
                    columnType = -1;
                    break;
            }
        }

        /// <summary>
        /// Columns backed by a variable (non-zero variable ID, not the file-name column) take their
        /// type from the variable definition: Integer and Double become Numeric, Date becomes Date,
        /// anything else Text. Other columns are typed by column type alone. Any exception,
        /// including a failed manager cast that leaves varMgr null, falls back to Text.
        /// </summary>
        private DataType GetDataType(EPDM.Interop.epdm.EdmBomColumn column,
            EPDM.Interop.epdm.IEdmVault8 vault)
        {
            try
            {
                if (column.mlVariableID != 0 &&
                        column.meType != EPDM.Interop.epdm.
                        EdmBomColumnType.EdmBomColumn_FileName)
                {
                    var varMgr = vault.CreateUtility(
                    EPDM.Interop.epdm.EdmUtility.EdmUtil_Var) as
                    EPDM.Interop.epdm.IEdmVariableMgr7;
                    object id = column.mlVariableID;
                    EPDM.Interop.epdm.EdmVariableType varType =
                        varMgr.GetVariable(ref id).VariableType;
                    switch (varType)
                    {
                        case EPDM.Interop.epdm.EdmVariableType.EdmVariable_Integer:
                        case EPDM.Interop.epdm.EdmVariableType.EdmVariable_Double:
                            return DataType.Numeric;
                        case EPDM.Interop.epdm.EdmVariableType.EdmVariable_Date:
                            return DataType.Date;
                        default:
                            return DataType.Text;
                    }
                }
                else
                {
                    switch (column.meType)
                    {
                        case EPDM.Interop.epdm.EdmBomColumnType.EdmBomColumn_Date:
                            return DataType.Date;
                        case (EPDM.Interop.epdm.EdmBomColumnType)2:
                        case (EPDM.Interop.epdm.EdmBomColumnType)11:
                        case (EPDM.Interop.epdm.EdmBomColumnType)13:
                        case (EPDM.Interop.epdm.EdmBomColumnType)18:
                        case (EPDM.Interop.epdm.EdmBomColumnType)25:
                            return DataType.Numeric;
                        default:
                            return DataType.Text;
                    }
                }
            }
            catch
            {
                return DataType.Text;
            }
        }
        /// <summary>
        /// Upper-cases the first character and lower-cases the rest, e.g. "pArT NUMBER" becomes
        /// "Part number".
        /// </summary>
        private static string CapitalizeFirst(string str)
        {
            return str.Substring(0, 1).ToUpper() + str.Substring(1).ToLower();
        }
    }
}
