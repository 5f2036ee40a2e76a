/*
 * Reads BOMs from a PDM vault for the web client. GetOptions lists the BOMs a file offers
 * (accessible computed layouts first, then derived BOMs) with its configurations and active
 * configuration; GetBomResults then opens the chosen BOM view for a path and filter and converts
 * its rows into BomItem models. Computed or saved BOMs shown indented, with rows at mixed tree
 * levels, become a nested tree through CreateBOMTree; everything else becomes a flat list through
 * CreateBom, and both build rows with CreateItem. BOMLayOutManager wraps the vault's BOM manager
 * utility for layouts, layout access and default settings, keeping the values it last fetched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using System.Web.Routing;
using EPDM.Interop.epdm;
using EPDM.Interop.EdmInternal;
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Extensions;
using EPDMCompanionMVC.Utilities;
using System.IO;
using EPDMCompanionMVC.Localization;
using System.Xml.Serialization;


namespace EPDMCompanionMVC.Services.BOM
{
    public partial class BomService
    {

        /// <summary>
        /// Type given to rows of weldment and cut-list BOMs, and to cut-list files, in place of a
        /// file extension.
        /// </summary>
        private const string CUT_LIST_ITEM = "cutListItem";
        public static UrlHelper Url { get; set; }
      
        // ****************************  utility methods   *********************

        #region

        public enum BomTypeasperAPI
        {
             /// <summary>
             /// Member order matters: SetDefaultBomFilter maps a layout's numeric display type to a
             /// name by position, so 1 gives indented, 2 parts, 3 topLevel and 4 flattened; a value
             /// past 4 gives a null name.
             /// </summary>
             none,
             indented,
             parts ,
             topLevel ,
             flattened,     //flattened bom

        }
        /// <summary>
        /// Applies a layout's defaults to the filter; a display type of 0 leaves the current
        /// ViewMode untouched.
        /// </summary>
        public static void SetDefaultBomFilter(ref BomFilter filter, EdmBomDefaultSetting defBomSettings)
        {
            filter.Mode = (defBomSettings.mlBomRefVersion == 1) ? (int)SWRefBomRefVersion.Viewed : (int)SWRefBomRefVersion.Released;
            if (defBomSettings.mlBomDisplayType != 0)
            {
                filter.ViewMode = Enum.GetName(typeof(BomTypeasperAPI), defBomSettings.mlBomDisplayType);
            }
        }
       
        public static BomListResponse GetBomResults(IEdmVault8 vault ,BomFilter filter)
        {
            IEdmFolder5 ppoFolder;
            // The folder returned alongside the file is what the rights check below is asked
            // about.
            IEdmFile15 edmFile = (IEdmFile15)vault.GetFileFromPath(vault.GetLocalVaultPath(filter.Path), out ppoFolder);
            var permissions = new BomFolderPermissions(ppoFolder);
            // Only computed BOMs need the view right here; derived and other BOM types pass this
            // check.
            if (!permissions.MaySeeComputedBom && filter.Bom.Type == (int)BomType.Computed)
            {
                throw new Exception(LocalizationManager.GetLocalizedString("Errors.ActionNotAllowed"));
            }
            // Defaults are applied before the view flags are set below, so a layout default of
            // parts or flattened drives those flags.
            if (filter.BomFirst && vault != null)
            {
                BOMLayOutManager bomManager = new BOMLayOutManager(vault);
                 EdmBomDefaultSetting edmBomDef = bomManager.GetComputedBomDefSetting(filter.Bom.Id);
                SetDefaultBomFilter(ref filter, edmBomDef);
                  
            }
          
            var edmInternalFile = edmFile as IEdmFileInternal;
            bool isBomPartsOnly = IsBomPartsOnly(filter.ViewMode);
            if (edmInternalFile != null)
            {
                // Both set on every request, so a parts-only or flattened view from an earlier
                // call does not carry over.
                edmInternalFile.SetBOMViewPartsOnly = isBomPartsOnly;
                edmInternalFile.SetBOMViewFlattened = String.Equals(filter.ViewMode, "flattened");
            }


            // CreateBomModels runs inside the using block, so the view added to the holder is
            // still held while its columns and rows are read.
            using (var holder = new COMReferenceHolder())
            {
                int versionNumber = 0;
                IEdmBomView edmBomView = (IEdmBomView)holder.AddReference(GetBomView(edmFile, filter.Bom, filter.Config, filter.Mode, ref versionNumber, holder));
                if (edmBomView == null)
                {
                    throw new Exception("Invalid BOM");
                }
                else
                {
                    return CreateBomModels(edmBomView, vault, filter);

                }

            }
            
        }


        /// <summary>
        /// Returns an empty model (empty lists, null ActiveConfig) when the file is not found or
        /// the user lacks the view-computed-BOM right; derived BOMs are hidden in that case too.
        /// </summary>
        public static BomOptionsModel GetOptions(IEdmVault8 vault, string path)
        {
            IEdmFolder5 ppoFolder;

            IEdmFile17 edmFile = (IEdmFile17)vault.GetFileFromPath(vault.GetLocalVaultPath(path), out ppoFolder);
            if (edmFile != null)
            {
                var permissions = new BomFolderPermissions(ppoFolder);
                if (permissions.MaySeeComputedBom)
                {
                    var model = new BomOptionsModel();
                    model.Boms = GetBomList(edmFile, permissions);
                    var internalEdmFile = edmFile as IEdmFileInternal;
                    if (internalEdmFile != null)
                    {
                        // The active configuration is taken for the file's current version.
                        model.ActiveConfig = internalEdmFile.IntGetActiveConfiguration(edmFile.CurrentVersion);
                    }
                    model.Configs = GetConfigurations(edmFile);
                    return model;
                }
            }
            return new BomOptionsModel();
        }




        /// <summary>
        /// Computed layouts come before derived BOMs in the list; if the file's vault does not
        /// expose IEdmVault10 the list is empty.
        /// </summary>
        private static List<BomInfo> GetBomList(IEdmFile17 file, BomFolderPermissions permissions)
        {
            List<BomInfo> boms = new List<BomInfo>();
            var vault = file.Vault as IEdmVault10;
            if (vault != null)
            {
                BOMLayOutManager bomManager = new BOMLayOutManager(vault);
                if (permissions.MaySeeComputedBom)
                {
                    boms.AddRange(GetComputedBoms(file, bomManager));
                }
                boms.AddRange(GetDerivedBoms(file));
            }
            return boms;
        }
         
        /// <summary>
        /// Exact, case-sensitive match with the parts member name: "parts" is true, "Parts" or null
        /// is false.
        /// </summary>
        private static bool IsBomPartsOnly(string viewMode)
        {
            return (string.Equals(viewMode, BomViewMode.parts.ToString()));
        }
        /// <summary>
        /// Lists derived BOMs except three skipped type values, keeping only those the vault
        /// returns as an object, and merges entries that share a name.
        /// </summary>
        private static List<BomInfo> GetDerivedBoms(IEdmFile13 file)
        {
            List<BomInfo> boms = new List<BomInfo>();
            EdmBomInfo[] derivedBoms;
            file.GetDerivedBOMs(out derivedBoms);
            using (var holder = new COMReferenceHolder())
            {
                if (derivedBoms != null && derivedBoms.Length != 0)
                {
                    for (int i = 0; i < derivedBoms.Length; i++)
                    {
                        switch (derivedBoms[i].meType)
                        {
                            case (EdmBomType)5:
                            case (EdmBomType)8:
                            case (EdmBomType)9:
                                break;
                            default:
                                var pdmObj = (IEdmBom)holder.AddReference(file.Vault.GetObject(
                                    EdmObjectType.EdmObject_BOM,
                                    derivedBoms[i].mlBomID));
                                if (pdmObj != null)
                                {
                                    // Entries with a repeated name update the existing entry's ID
                                    // and keep its type, e.g. two "BOM A" entries with IDs 10 then
                                    // 12 leave one entry with Id 12.
                                    BomInfo foundBom = boms.Find(f => f.Name == derivedBoms[i].mbsBomName);
                                    if (foundBom != null)
                                    {
                                        foundBom.Id = derivedBoms[i].mlBomID;

                                    }
                                    else
                                    {
                                        boms.Add(new BomInfo(
                                            derivedBoms[i].mlBomID,
                                            derivedBoms[i].mbsBomName,
                                            (int)GetBomType(derivedBoms[i].meType)));
                                    }
                                }
                                break;
                        }
                    }
                }
            }
            return boms;
        }

        private static List<string> GetConfigurations(IEdmFile13 file)
        {
            List<string> configs = new List<string>();
            object version = null;
            // The configuration names are read from the returned list by position; version is
            // left null.
            IEdmStrLst5 cfgList = file.GetConfigurations(ref version);
            IEdmPos5 cfgPos = cfgList.GetHeadPosition();
            // GetNext returns the name at cfgPos and advances it, ending the loop when the
            // position becomes null.
            while (!cfgPos.IsNull)
            {
                configs.Add(cfgList.GetNext(cfgPos));
            }
            return configs;
        }

        private static List<string> GetVersions(IEdmFile13 file)
        {
            List<string> stringVersions = new List<string>();
            IEdmEnumeratorVersion5 enumVersion = (IEdmEnumeratorVersion5)file;
            IEdmPos5 pos = enumVersion.GetFirstVersionPosition();
            IEdmVersion7 version = null;
            while (!pos.IsNull)
            {
                version = (IEdmVersion7)enumVersion.GetNextVersion(pos);
                string label = string.Format("{0} {1}", version.VersionNo.ToString(), version.Comment);
                stringVersions.Add(label);
                if (version.HasRevision)
                {
                    IEdmPos5 revPos = version.GetFirstRevisionPosition();
                    while (!revPos.IsNull)
                    {
                        IEdmRevision5 rev = version.GetNextRevision(revPos);
                        stringVersions.Add(rev.Name);
                    }
                }
            }
            return stringVersions;
        }

        /// <summary>
        /// Keeps each layout the logged-in user may access: two cut-list types are offered only
        /// when the file has cut-list items, four other types always, and every remaining type is
        /// dropped.
        /// </summary>
        private static List<BomInfo> GetComputedBoms(IEdmFile17 file, BOMLayOutManager bomLayout)
        {
            List<BomInfo> boms = new List<BomInfo>();
            var vault = file.Vault as IEdmVault8;
            EdmBomLayout2[] layouts = bomLayout.GetLayouts();
            if (layouts != null && layouts.Length != 0)
            {
                var fileType = file.FileType;
                bool hasCutListItems = file.HasCutlistItems;
                for (int i = 0; i < layouts.Length; i++)
                {
                    var layout = layouts[i];
                    var id = layout.mlLayoutID;


                    // When the vault does not expose the user manager, access is not checked and
                    // every layout is allowed.
                    var userMgr = vault as IEdmUserMgr7;
                    bool canUserAccessLayout = true;
                    if (userMgr != null)
                    {
                        canUserAccessLayout = bomLayout.CanAccessLayout(id,
                            userMgr.GetLoggedInUser().ID);
                    }
                    if (canUserAccessLayout)
                    {
                        switch (layout.meType)
                        {
                            case (EdmBomType)6:
                            case (EdmBomType)7:
                                if (!hasCutListItems)
                                {
                                    // Skips this layout and goes to the next one.
                                    continue;
                                }
                                boms.Add(new BomInfo(layout.mlLayoutID, layout.mbsLayoutName,
                                        (int)GetBomType(layout.meType)));
                                break;

                            case (EdmBomType)0:
                            case (EdmBomType)1:
                            case (EdmBomType)3:
                            case (EdmBomType)4:
                                boms.Add(new BomInfo(layout.mlLayoutID, layout.mbsLayoutName,
                                        (int)GetBomType(layout.meType)));
                                break;
                        }
                    }
                }
            }
            return boms;
        }

        /// <summary>
        /// Walks the rows in order with one shared enumerator. Each call collects the rows at its
        /// level into one sibling list; a deeper next row recurses into the last added item's
        /// Children, and a shallower row ends the call so an outer level resumes. Levels
        /// [0,1,1,2,0] for A,B,C,D,E give A{B, C{D}}, E. A false return means rows ran out and
        /// unwinds every call. Dummy rows with a null path are skipped, and the call then adopts
        /// the next row's level.
        /// </summary>
        private static void CreateBOMTree(BomListResponse model, BomColumn[] edmColumns,
            object[] edmRows, BomType bomType)
        {
            var modelsEnum = edmRows.GetEnumerator();
            Func<int, List<BomItem>, bool> FillBomTreeRecursive = null;
            FillBomTreeRecursive = (treeLevel, siblings) =>
            {
                while ((modelsEnum.Current as IEdmBomCell).GetTreeLevel() == treeLevel)
                {
                    var item = CreateItem(modelsEnum.Current as IEdmBomCell, edmColumns, bomType);
                    if (item.Path == null)
                    {
                        if (!modelsEnum.MoveNext())
                        {
                            return false;
                        }
                        treeLevel = (modelsEnum.Current as IEdmBomCell).GetTreeLevel();
                        continue;
                    }
                    siblings.Add(item);
                    if (!modelsEnum.MoveNext())
                    {
                        return false;
                    }
                    var nextLevel = (modelsEnum.Current as IEdmBomCell).GetTreeLevel();

                    if (nextLevel > treeLevel)
                    {
                        if (!FillBomTreeRecursive(nextLevel, item.Children))
                        {
                            return false;
                        }
                    }
                }
                return true;
            };
            // The enumerator starts before the first row, so it must be advanced first; with no
            // rows the tree stays empty. Matching begins at level 0, so a first row at another
            // level adds nothing.
            if (modelsEnum.MoveNext())
            {
                FillBomTreeRecursive(0, model.Children);
            }
        }

        private static BomListResponse CreateBomModels(IEdmBomView bomView, IEdmVault8 vault,
            BomFilter filter)
        {
            BomType bomType = (BomType)filter.Bom.Type;
            BomListResponse model = new BomListResponse();
            bomView.GetColumns(out EdmBomColumn[] edmBomColumns);
            // Columns with flag bit 16 set are dropped, and rows only get cells for the remaining
            // columns because the same array is passed on.
            model.Columns = edmBomColumns.Where((col) => (col.mlFlags & 16) == 0)
                .Select((col) => new BomColumn(col, vault)).ToArray();
            bomView.GetRows(out object[] edmRows);
            List<int> levels = new List<int>();

            bool uniformLevel = false;

            var edmRowEnum = edmRows.GetEnumerator();
            while (edmRowEnum.MoveNext())
            {
                var cellLevel = (edmRowEnum.Current as IEdmBomCell).GetTreeLevel();
                levels.Add(cellLevel);
            }
            // True when every row shares the first row's level; an empty row list gives true
            // without reading levels[0], which leads to the flat path.
            uniformLevel = levels.All((l) => (l == levels[0]));

            // A tree is built only for computed or saved BOMs that are neither parts-only nor
            // flattened and have mixed levels, e.g. levels [0,1,1] give a tree while [0,0,0] give
            // a flat list.
            if (bomType == BomType.Computed || bomType == BomType.Saved)
            {
                if (!IsBomPartsOnly(filter.ViewMode) && filter.ViewMode != "flattened" && !uniformLevel)
                {
                    CreateBOMTree(model, model.Columns, edmRows, bomType);
                }
                else
                {
                    CreateBom(model, model.Columns, edmRows, bomType, filter);
                     
                }
            }
            else
            {
                CreateBom(model, model.Columns, edmRows, bomType, filter);
            }
            model.Filter = filter;
            return model;
        }

        private static void CreateBom(BomListResponse model, BomColumn[] edmColumns,
            object[] edmRows, BomType bomType, BomFilter filter)
        {
            // For weldment and weldment cut-list BOMs the first row is skipped.
            int start = (bomType == BomType.Weldment || bomType == BomType.WeldmentCutList) ? 1 : 0;

            for (int i = start; i < edmRows.Length; i++)
            {
                var item = CreateItem(edmRows[i] as IEdmBomCell, edmColumns, bomType, filter);
                // Null comes from the parts-only filter in CreateItem and a null Path from dummy
                // rows; both are left out.
                if (item != null && item.Path != null)
                {
                    model.Children.Add(item);
                }
            }
        }

        /// <summary>
        /// Returns false when no row interface is given, otherwise whatever the row reports.
        /// </summary>
        private static bool IsVirtualComponent(IEdmBomCell2 edmRow2)
        {
            bool IsVirtComp = false;
            if (edmRow2 != null)
            {
                 IsVirtComp = edmRow2.IsVirtual();
                 

            }

            return IsVirtComp;
        }
        /// <summary>
        /// Builds one row model. Rows flagged as dummy components come back with a null Path and no
        /// cells so callers drop them. With a filter in parts-only mode, any row whose type is not
        /// "sldprt", cut-list items included, returns null. Otherwise the row gets its path, tree
        /// level for computed and saved BOMs, and one cell per column from GetVar, which uses only
        /// the plain value and ignores the computed value.
        /// </summary>
        private static BomItem CreateItem(IEdmBomCell edmRow,
            BomColumn[] edmColumns, BomType bomType, BomFilter filter = null)
        {
            BomItem item = new BomItem();
           
            string path = edmRow.GetPathName();
            EdmFileType fileType = EdmFileType.EdmFileType_Unknown;
            IEdmBomCellInternal edmBomInternal = edmRow as IEdmBomCellInternal;
            if (edmBomInternal != null)
            {
                // File type comes from the internal row interface; without it the type stays
                // unknown and the type falls back to the path's extension.
                fileType = (EdmFileType)edmBomInternal.Type;
            }
            int cellFlag = edmBomInternal.Flag;

            item.Type = GetItemType(path, bomType, fileType);  
            if ((cellFlag & (int)EdmBomCellFlags.EBCF_DUMMY_COMP) == 0)
            {  

                item.Path = path ?? string.Empty;
                if (filter != null && IsBomPartsOnly(filter.ViewMode) && item.Type.ToLower() != "sldprt")
                {
                    return null;
                }
                if (bomType == BomType.Computed || bomType == BomType.Saved)
                {
                    item.Ancestry = edmRow.GetTreeLevel();
                }
                foreach (var column in edmColumns)
                {
                    edmRow.GetVar(column.mlVariableID, column.edmType, out object val,
                        out object computedVal, out string config, out bool readOnly);

                    // Dictionary.Add throws if two columns share an ID, since the ID is the key.
                    item.Cells.Add(column.mlColumnID.ToString(), val == null ? string.Empty : val.ToString());
                }
                IEdmBomCell2 edmRow2 = edmRow as IEdmBomCell2;
                if(edmRow2!=null) item.IsVirtualComponent = IsVirtualComponent(edmRow2);
            }
            return item;
        }

        /// <summary>
        /// Weldment BOM types and cut-list files always give "cutListItem" whatever the path; a
        /// null path otherwise gives an empty string; anything else gives the extension, e.g.
        /// "C:\\Vault\\Bracket.SLDPRT" gives "sldprt".
        /// </summary>
        private static string GetItemType(string path, BomType bomType, EdmFileType edmFileType)
        {
            if (bomType == BomType.Weldment || bomType == BomType.WeldmentCutList ||
                edmFileType == EdmFileType.EdmFileType_CutList)
            {
                return CUT_LIST_ITEM;
            }
            else if (path == null)
            {
                return string.Empty;
            }
            return GetExtension(path);
        }

        /// <summary>
        /// Path.GetExtension throws ArgumentException on invalid path characters, so the path is
        /// retried with them removed. A path without an extension yields an empty string.
        /// </summary>
        private static string GetExtension(string path)
        {
            string extension = "";
            try
            {
                extension = Path.GetExtension(path);
            }
            catch (ArgumentException)
            {
                extension = Path.GetExtension(RemoveInvalidChars(path));
            }
            return extension.Replace(".", "").ToLower();
        }

        /// <summary>
        /// Splitting on every invalid character and joining the pieces drops those characters, e.g.
        /// "a|b.sldprt" becomes "ab.sldprt".
        /// </summary>
        private static string RemoveInvalidChars(string path)
        {
            char[] invalidPathChars = Path.GetInvalidPathChars();
            return string.Concat(path.Split(invalidPathChars));
        }

        /// <summary>
        /// Every numeric type that GetComputedBoms accepts maps to a defined BomType here; unlisted
        /// values give Undefined.
        /// </summary>
        private static BomType GetBomType(EdmBomType edmType)
        {
            switch (edmType)
            {
                case (EdmBomType)0:
                case (EdmBomType)1:
                    return BomType.Computed;
                case (EdmBomType)3:
                case (EdmBomType)4:
                case (EdmBomType)5:
                    return BomType.Solidworks;
                case (EdmBomType)7:
                    return BomType.Weldment;
                case (EdmBomType)6:
                    return BomType.WeldmentCutList;
                case (EdmBomType)2:
                    return BomType.Saved;
                default:
                    return BomType.Undefined;
            }
        }

        #endregion
        /// <summary>
        /// Wraps the vault's BOM manager utility. Layouts and default settings are stored in fields
        /// on each fetch, so a call that cannot reach the manager returns what was last fetched, or
        /// the field's default value.
        /// </summary>
        internal class BOMLayOutManager
        {
            private IEdmBomMgr _bomMgr;
            private EdmBomLayout2[] _layouts;
            private EdmBomDefaultSetting _bomDefSetting;
            public BOMLayOutManager(IEdmVault8 vault)
            {
                _bomMgr = (IEdmBomMgr)vault.CreateUtility(
                    EdmUtility.EdmUtil_BomMgr);
            }

            /// <summary>
            /// Fetches the layouts again on every call and replaces the stored array.
            /// </summary>
            public EdmBomLayout2[] GetLayouts()
            {
                if (_bomMgr != null)
                {
                    var bomMgr2 = _bomMgr as IEdmBomMgr2;
                    bomMgr2.GetBomLayouts2(out _layouts);
                }
                return _layouts;
            }

            /// <summary>
            /// Returns false when the manager does not expose IEdmBomMgr2, so no layout is reported
            /// as visible.
            /// </summary>
            public bool CanAccessLayout(int layOutID, int userID)
            {
                bool userCanSeeBomLayout = false;
                var bomMgr2 = _bomMgr as IEdmBomMgr2;
                if (bomMgr2 != null)
                {
                    userCanSeeBomLayout = bomMgr2.CanSeeBomLayout(layOutID, userID);
                }
                return userCanSeeBomLayout;
            }

            public bool HasAccessToAnyLayout(int userID)
            {
                bool userCanSeeBomLayout = false;
                var bomMgr2 = _bomMgr as IEdmBomMgr2;
                if (bomMgr2 != null)
                {
                    var result = _layouts.FirstOrDefault(
                       layOut => bomMgr2.CanSeeBomLayout(layOut.mlLayoutID, userID) &&
                       layOut.meType != (EdmBomType)8);

                    userCanSeeBomLayout = result.mlLayoutID != 0;
                }
                return userCanSeeBomLayout;
            }

            /// <summary>
            /// The layout ID comes from the filter's BOM ID; the settings stay at their default
            /// when the manager lacks IEdmBomMgr4.
            /// </summary>
            public EdmBomDefaultSetting GetComputedBomDefSetting(int layOutID)
            {
                if (_bomMgr != null)
                {
                    var bomMgr4 = _bomMgr as IEdmBomMgr4;
                    if (bomMgr4 != null)
                    {
                        _bomDefSetting = bomMgr4.GetBomDefaultSetting(layOutID);
                    }
                }
                return _bomDefSetting;
            }
        }
    }
}
