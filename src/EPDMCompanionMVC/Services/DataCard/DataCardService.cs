/*
 * Reads a file's data card from the vault and turns its controls into Control models, hiding tab
 * pages that the current user or their groups may not see. It reads each variable's value for a
 * configuration, and writes posted values back through batch updates. UpdateConfigurations drives
 * the write path in a fixed order: check mandatory values and convert each value, queue the
 * writes, commit unique variables per configuration, commit the shared batch, then check the file
 * back in if the current user had it checked out. Any error found before a commit ends the call
 * early without committing, and the result object carries the errors.
 */
using EPDM.Interop.epdm;
using EPDM.Interop.EdmInternal;
using EPDMCompanionMVC.Extensions;
using EPDMCompanionMVC.Localization;
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Utilities;
using EPDMCompanionMVC.Utilities.Callback;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EPDMCompanionMVC.Services.DataCard
{
    public class DataCardService
    {
        /// <summary>
        /// Used as a pseudo configuration name for errors that belong to all configurations;
        /// SetEmptyMandatoryErrors treats a list whose first entry equals it as a global error.
        /// </summary>
        public const string GLOBAL_CONFIG = "___global___config";
        /// <summary>
        /// Walks the vault string list from its head; GetNext advances posConfigs until the
        /// position IsNull. If "@" appears after index 0 it is moved to the front, so
        /// ["Default","@","Alt"] becomes ["@","Default","Alt"]; when "@" is missing or already
        /// first, the order is unchanged.
        /// </summary>
        public static List<string> GetConfigurations(IEdmFile5 file)
        {
            List<string> result = new List<string>();
            Object version = null;
            IEdmStrLst5 configNames = file.GetConfigurations(ref version);
            IEdmPos5 posConfigs = configNames.GetHeadPosition();
            while (!posConfigs.IsNull)
            {
                result.Add(configNames.GetNext(posConfigs));
            }
            if (result.Count > 0)
            {
                int index = result.IndexOf("@");
                if (index > 0)
                {
                    result.RemoveAt(index);
                    result.Insert(0, "@");
                }
            }
            return result;
        }

        /// <summary>
        /// The card is looked up by extension in the file's folder; a card ID of 0 means the folder
        /// has no card for that extension.
        /// </summary>
        public static bool IsDataCardExists(FileListModel file)
        {
            string cardExtenstion = GetCardExtension(file);
            if (file.Folder.GetCardID(cardExtenstion) != 0)
            {
                return true;
            }
            return false;
        }

        public static IEdmCard6 GetCard(FileListModel file)
        {
            string cardExtenstion = GetCardExtension(file);
            return file.Folder.GetCard(cardExtenstion) as IEdmCard6;
        }

        /// <summary>
        /// The extension without its dot names the card. For .cvd files (matched
        /// case-insensitively) the second-to-last dot segment of the name is used instead, so
        /// "bracket.sldprt.cvd" yields "sldprt".
        /// </summary>
        public static string GetCardExtension(FileListModel file)
        {
            string cardExtension = file.Extension.TrimStart('.');
            if (String.Compare(file.Extension, ".cvd", true) == 0)
            {
                string[] splitFileName = file.Name.Split('.');
                cardExtension = splitFileName[splitFileName.Length - 2];
            }
            return cardExtension;
        }

        /// <summary>
        /// Builds the raw control list, indexes the controls by parent ID and collects the tabs
        /// limited to users or groups. Each such tab then has its pages cut down to those the
        /// current user may see, with controls on hidden pages removed. A tab is dropped from the
        /// list when RemoveTabUserControls returns true.
        /// </summary>
        public static List<Control> GetControls(PDM pdm, IEdmCard7 card, EdmSearchResultModel model)
        {
            List<Control> controls = GetControls(card, pdm.Vault, model);
            List<Control> tabsWithRestrictions = new List<Control>();
            var families = new Dictionary<int, List<Control>>();
            foreach (var control in controls)
            {
                AddChildControl(control, families);
                if (control.Type == "tab")
                {
                    if (control.IsUserSpecific || control.IsGroupSpecific)
                    {
                        tabsWithRestrictions.Add(control);
                    }
                }
            }
            if (tabsWithRestrictions.Count > 0)
            {
                foreach (var tab in tabsWithRestrictions)
                {
                    if (RemoveTabUserControls(pdm.User, tab, controls, families))
                    {
                        controls.Remove(tab);
                    }
                }
            }
            return controls;
        }

        /// <summary>
        /// Groups a control under its ParentID; top-level controls (ParentID 0) are not recorded.
        /// </summary>
        private static void AddChildControl(Control control, Dictionary<int, List<Control>> families)
        {
            if (control.ParentID == 0)
                return;
            List<Control> controls;
            if (!families.TryGetValue(control.ParentID, out controls))
            {
                controls = new List<Control>();
                families.Add(control.ParentID, controls);
            }
            controls.Add(control);
        }

        /// <summary>
        /// Reads every card control with its special values for model.Id and resolves each
        /// control's variable through the variable manager. A control with no variable is kept only
        /// if it is an image or an action hotspot. Controls whose ShowInWeb is false are dropped.
        /// Radio buttons that share a variable, parent and page collapse into the first one, which
        /// receives every button's name in Options. For example, buttons "A", "B" and "C" on
        /// variable 7 on one page become a single "radio" control with options A, B, C, placed
        /// where "A" appeared.
        /// </summary>
        private static List<Control> GetControls(IEdmCard7 card, IEdmVault8 vault, EdmSearchResultModel model)
        {
            List<Control> items = new List<Control>();
            object[] ctrls;
            List<Control> radioControls = new List<Control>();
            ((IEdmCardInternal)card).GetAllControlsWithSpecialVal(model.Id, out ctrls);
            if (ctrls.Length > 0)
            {
                IEdmVariableMgr7 varMgr = vault.CreateUtility(EdmUtility.EdmUtil_Var) as IEdmVariableMgr7;
                foreach (IEdmCardControl7 control in ctrls)
                {
                    object controlVariableID = control.VariableID;
                    IEdmVariable5 edmVar = varMgr.GetVariable(ref controlVariableID);
                    if (edmVar == null)
                    {
                        if (control.ControlType == EdmCardControlType.EdmCtrl_Image || control.ControlType == EdmCardControlType.EdmCtrl_ActionHotspot)
                        {
                            var imgControl = new Control(control, null, model.Id);
                            if (imgControl.ShowInWeb)
                                items.Add(imgControl);
                        }
                        continue;
                    }
                    var c = new Control(control, edmVar, model.Id);
                    if (!c.ShowInWeb)
                        continue;

                    if (control.ControlType != EdmCardControlType.EdmCtrl_Radiobutton)
                    {
                        items.Add(c);
                    }
                    else
                    {
                        // The match is against radio groups already seen, so a button on another
                        // page or under another parent starts a new group even for the same
                        // variable.
                        var radioControl = radioControls.Find(v => v.VariableID == control.VariableID && v.ParentID == c.ParentID && v.PageIndex == c.PageIndex);
                        if (radioControl == null)
                        {
                            items.Add(c);
                            radioControls.Add(c);
                            radioControl = c;
                        }
                        radioControl.Options.Add(control.Name);
                        c.Type = "radio";
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// The tab's Name holds its page names separated by newlines. For a user-specific tab, the
        /// first page named exactly like the user is visible. For a group-specific tab, every page
        /// whose name matches one of the user's groups, ignoring case, is visible. With no match,
        /// page 0 is shown. Visible pages are renumbered from 0. For pages "Design\nQA\nAdmin" and
        /// a user in group "qa", the map is [-1,0,-1], the tab becomes "QA", a child on page 1
        /// moves to page 0 and children on pages 0 and 2 are removed. Returns true when no page is
        /// left visible.
        /// </summary>
        private static bool RemoveTabUserControls(IEdmUser10 user, Control tab, List<Control> controls, Dictionary<int, List<Control>> controlsByParentId)
        {
            if (!tab.IsUserSpecific && !tab.IsGroupSpecific)
                return true;
            string[] tabNames = tab.Name.Split('\n');
            int visibleTabIndex = -2;
            List<int> visiblePages = new List<int>();
            object[] groups = new object[0];
            // Maps each original page index to its new compacted index, or -1 when the page is
            // hidden.
            int[] nameIndexes = new int[tabNames.Length];
            string[] tabLabels = new string[tabNames.Length];
            Dictionary<int, List<Control>> childrenByParentId = new Dictionary<int, List<Control>>();
            if (tab.IsUserSpecific)
            {
                // Array.IndexOf compares ordinally, so the user name must match the page name
                // exactly, case included.
                visibleTabIndex = Array.IndexOf(tabNames, user.Name);
                if (visibleTabIndex > -1)
                {
                    visiblePages.Add(visibleTabIndex);
                }
            }
            if (tab.IsGroupSpecific)
            {
                user.GetGroupMemberships(out groups);
                if (groups.Length > 0)
                {
                    for (int i = 0; i < tabNames.Length; i++)
                    {
                        var tabName = tabNames[i];
                        foreach (IEdmUserGroup8 group in groups)
                        {
                            if (String.Compare(group.Name, tabName, true) == 0)
                            {
                                visiblePages.Add(i);
                                break;
                            }
                        }
                    }
                }
            }
            // Without this fallback a user matching no page would lose the whole tab; page 0 keeps
            // it showing one page.
            if (visiblePages.Count == 0)
            {
                visiblePages.Add(0);
            }
            int visibleIndex = 0;
            StringBuilder visibleNamesBuilder = new StringBuilder();
            bool appendDelimiter = false;
            for (int i = 0; i < tabNames.Length; i++)
            {
                var tabName = tabNames[i];
                if (visiblePages.Contains(i))
                {
                    nameIndexes[i] = visibleIndex;
                    tabLabels[visibleIndex] = tabName;
                    if (appendDelimiter)
                    {
                        visibleNamesBuilder.Append('\n');
                    }                       
                    visibleNamesBuilder.Append(tabName);
                    visibleIndex++;
                    appendDelimiter = true;
                }
                else
                {
                    nameIndexes[i] = -1;
                }
            }
            List<Control> controlsToRemove = new List<Control>();
            // Only direct children of this tab have PageIndex remapped, so each such child's
            // PageIndex must be a valid index into the tab's page list. The children index is
            // filled for every control before any removal, so nested tabs can later be emptied
            // recursively.
            foreach (var control in controls)
            {
                if (control.ParentID != 0)
                {
                    List<Control> children;
                    if (!childrenByParentId.ContainsKey(control.ParentID))
                    {
                        children = new List<Control>();
                        childrenByParentId.Add(control.ParentID, children);
                    }
                    else
                    {
                        children = childrenByParentId[control.ParentID];
                    }
                    children.Add(control);
                    if (control.ParentID == tab.ID)
                    {
                        control.PageIndex = nameIndexes[control.PageIndex];
                        if (control.PageIndex == -1)
                        {
                            controlsToRemove.Add(control);
                        }
                    }
                }
            }
            // Removal happens after the loop because controls is being enumerated above and cannot
            // change while it runs.
            if (controlsToRemove.Count > 0)
            {
                foreach (var control in controlsToRemove)
                {
                    removeControl(control, controls, childrenByParentId);
                }
            }
            // Leaves only the visible page names, in order, so page positions line up with the
            // remapped PageIndex values.
            tab.Name = visibleNamesBuilder.ToString();
            return !appendDelimiter;
        }

        /// <summary>
        /// Removes a control depth-first. Descendants are followed only through controls typed
        /// "tab", using the children index built before removal began.
        /// </summary>
        private static void removeControl(Control control, List<Control> controls, Dictionary<int, List<Control>> families)
        {
            List<Control> children;
            if (control.Type == "tab" && families.TryGetValue(control.ID, out children))
            {
                foreach (var c in children)
                {
                    removeControl(c, controls, families);
                }
            }
            controls.Remove(control);
        }

        /// <summary>
        /// Returns the card's controls without the per-user tab filtering of the other public
        /// overload. The file model is passed as the search-result model, so its Id selects the
        /// special values.
        /// </summary>
        public static List<Control> GetControls(PDM pdm, FileListModel file)
        {
            IEdmVault8 vault = file.File.Vault as IEdmVault8;
            return GetControls(GetCard(file) as IEdmCard7, vault, file);
        }

        public static List<VariableValue> GetConfigurationValues(PDM pdm, FileListModel file, string confName)
        {
            return GetConfigurationValues(pdm, file, confName, GetControls(pdm, file));
        }

        /// <summary>
        /// Returns one value per variable name (names compared ignoring case), in control order. A
        /// control whose attributes name a positive ControlledByVariableID first adds the
        /// controlling variable's value. Date variables are read raw through GetVar2 and wrapped
        /// with a validator that knows both the vault's stored date format and the database date
        /// format. Other variables are read as text through GetConfigurationValue.
        /// </summary>
        public static List<VariableValue> GetConfigurationValues(PDM pdm, FileListModel file, string confName, List<Control> controls)
        {
            List<VariableValue> result = new List<VariableValue>();
            HashSet<string> addedVariables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            String dbDateFormat = DBDateFormatter.GetDBDateFormat(file.File.Vault.Name);
            foreach (var control in controls)
            {
                object controlledByVariableID;
                if (control.Attribs != null && control.Attribs.TryGetValue("ControlledByVariableID", out controlledByVariableID))
                {
                    int variableID = Convert.ToInt32(controlledByVariableID);
                    if (variableID > 0)
                    {
                        IEdmVariableMgr7 varMgr = ((IEdmVault8)file.File.Vault).CreateUtility(EdmUtility.EdmUtil_Var) as IEdmVariableMgr7;
                        object variableIDObj = variableID;
                        IEdmVariable5 edmVar = varMgr.GetVariable(ref variableIDObj);
                        VariableValue controllingValue = new VariableValue(new Variable(edmVar));
                        controllingValue.value = GetConfigurationValue(file, confName, edmVar.Name);
                        if (!addedVariables.Contains(edmVar.Name))
                        {
                            result.Add(controllingValue);
                            addedVariables.Add(edmVar.Name);
                        }
                    }
                }
                if (control.Variable != null)
                {
                    string variableName = control.Variable.Name;
                    if (!addedVariables.Contains(variableName))
                    {
                        VariableValue vv;
                        if (control.Variable.VariableType == EdmVariableType.EdmVar_Date)
                        {
                            object date = null;
                            object[] varValues;
                            string[] configNames;
                            EdmGetVarData versionVars = new EdmGetVarData();
                            // If the enumerator does not support the version 10 interface, date
                            // stays null and versionVars keeps its defaults, so the validator
                            // receives the default date format.
                            IEdmEnumeratorVariable10 varEnum = file.File.GetEnumeratorVariable("") as IEdmEnumeratorVariable10;
                            if (varEnum != null)
                            {
                                varEnum.GetVar2(variableName, confName, file.Folder.ID, out date);
                                // The version read fills versionVars, whose mlDateFmt is the date
                                // format passed to the validator.
                                varEnum.GetVersionVars(file.Version, file.Folder.ID, out varValues, out configNames, ref versionVars);
                            }
                            LocalizedValidator validator = new LocalizedValidator(file.File.Vault.Name, versionVars.mlDateFmt, dbDateFormat);
                            vv = new DateVariableValue(control.Variable, validator);
                            vv.value = date;
                            if (varEnum != null)
                            {
                                varEnum.CloseFile(false);
                            }
                        }
                        else
                        {
                            vv = new VariableValue(control.Variable);
                            vv.value = GetConfigurationValue(file, confName, variableName);
                        }
                        if (!addedVariables.Contains(variableName))
                        {
                            result.Add(vv);
                            addedVariables.Add(variableName);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Prefers the version 10 enumerator, which reads the value as text in the file's folder.
        /// Otherwise it falls back to the version 9 GetVar without a folder ID. The enumerator is
        /// closed after the read, and value stays null when nothing was read.
        /// </summary>
        public static object GetConfigurationValue(FileListModel file, string confName, string varName)
        {
            object value = null;
            IEdmEnumeratorVariable10 varEnum = file.File.GetEnumeratorVariable("") as IEdmEnumeratorVariable10;
            if (varEnum != null)
            {
                varEnum.GetVarAsText(varName, confName, file.Folder.ID, out value);
                if (varEnum != null)
                {
                    varEnum.CloseFile(false);
                }
            }
            else
            {
                IEdmEnumeratorVariable9 varEnum9 = file.File.GetEnumeratorVariable("") as IEdmEnumeratorVariable9;
                varEnum9.GetVar(varName, confName, out value);
                if (varEnum9 != null)
                {
                    varEnum9.CloseFile(false);
                }
            }
            return value;
        }

        /// <summary>
        /// Returns the configurations whose value for this mandatory variable would be blank after
        /// the update. For a control that updates all configurations, only the first posted value
        /// decides, and the result is either empty or just GLOBAL_CONFIG. Otherwise, posted blank
        /// values mark their configuration, and configurations without a posted value are read from
        /// the vault. With configurations [@, Default, Alt], posts Default="" and Alt="x", and a
        /// blank stored value in @, the result is [Default, @].
        /// </summary>
        private static List<string> GetConfigsWithEmptyMandatory(Control control, List<DataCardConfig> updates, FileListModel file)
        {
            List<string> invalidConfigs = new List<string>();
            List<string> configs = GetConfigurations(file.File);
            List<Tuple<string, string>> configUpdates = GetUpdatedConfigs(control.VariableID, updates);
            if (configUpdates.Count > 0)
            {
                string value;
                if (control.UpdatesAllConfigurations)
                {
                    value = configUpdates[0].Item2;
                    if (String.IsNullOrEmpty(value) || String.IsNullOrWhiteSpace(value))
                    {
                        invalidConfigs.Add(GLOBAL_CONFIG);
                    }
                    return invalidConfigs;
                }
                // configsToRead is the same list as configs, not a copy; removing updated names leaves
                // only the configurations that still need reading from the vault.
                var configsToRead = configs;
                foreach (var u in configUpdates)
                {
                    var c = u.Item1;
                    value = u.Item2;
                    if (String.IsNullOrEmpty(value) || String.IsNullOrWhiteSpace(value))
                    {
                        invalidConfigs.Add(c);
                    }
                    // A post with no configuration name arrives as an empty name, so nothing is
                    // removed for it and every vault configuration is still read.
                    configsToRead.Remove(c);
                }
                CheckConfigsOnEmptyMandatory(configsToRead, file, control.Variable.Name, invalidConfigs);

            } else
            {
                CheckConfigsOnEmptyMandatory(configs, file, control.Variable.Name, invalidConfigs);
            }           
            return invalidConfigs;
        }

        /// <summary>
        /// A value counts as empty when it is null or its text is empty or whitespace; matching
        /// configurations are appended to the caller's list.
        /// </summary>
        private static void CheckConfigsOnEmptyMandatory(List<string> configs, FileListModel file, string variableName, List<string> configsWithEmptyMandatory)
        {
            foreach (var config in configs)
            {
                object value = GetConfigurationValue(file, config, variableName);
                if (value == null)
                {
                    configsWithEmptyMandatory.Add(config);
                    continue;
                }
                String valueStr = value.ToString();
                if (String.IsNullOrEmpty(valueStr) || String.IsNullOrWhiteSpace(valueStr))
                {
                    configsWithEmptyMandatory.Add(config);
                }
            }
        }

        /// <summary>
        /// Messages for a configuration already in the results are merged into that entry through
        /// an ordinal name match; otherwise a new entry is added.
        /// </summary>
        private static void SetConfigErrors(DataCardConfigResults results, Dictionary<int, String> messages, String configName)
        {
            DataCardConfigErrors errors = results.errors.Find(err => String.Equals(err.configName, configName));
            if (errors != null)
            {
                errors.AddMessages(messages);
                return;
            }
            results.errors.Add(new DataCardConfigErrors(configName, messages));
        }

        /// <summary>
        /// Creates the global error holder on first use. A message is skipped when the list already
        /// contains an equal ValidationError.
        /// </summary>
        private static void SetGlobalErrors(DataCardConfigResults results, Dictionary<int, string> messages)
        {
            if (results.globalErrors == null)
            {
                results.globalErrors = new DataCardConfigErrors(GLOBAL_CONFIG, null);
                results.globalErrors.messages = new List<ValidationError>();
            }
            foreach (var item in messages)
            {
                var vr = new ValidationError(item.Key, item.Value);
                if (!results.globalErrors.messages.Contains(vr))
                {
                    results.globalErrors.messages.Add(vr);
                }
            }
        }

        /// <summary>
        /// Yields (configuration name, posted value) for every posted entry that contains the
        /// variable, in posting order; a null name becomes an empty string.
        /// </summary>
        private static List<Tuple<String, String>> GetUpdatedConfigs(Int32 variableID, List<DataCardConfig> updates)
        {
            return updates.Where(update => update.values.ContainsKey(variableID))
                .Select(update => new Tuple<String, String>(update.configName == null ? String.Empty : update.configName, update.values[variableID])).ToList();
        }

        /// <summary>
        /// Expects at least one entry, since the first is read directly; the only caller calls it
        /// only when the list is non-empty.
        /// </summary>
        private static void SetEmptyMandatoryErrors(int variableID, List<string> invalidConfigs, string error, DataCardConfigResults results) {
            if (String.Equals(invalidConfigs[0], GLOBAL_CONFIG))
            {
                SetGlobalErrors(results, new Dictionary<int, string> { { variableID, error } });
                return;
            }
            foreach (var config in invalidConfigs)
            {
                SetConfigErrors(results, new Dictionary<int, string> { { variableID, error } }, config);
            }
        }

        /// <summary>
        /// For each posted configuration, walks the controls: skips controls without variables and
        /// read-only ones, checks each mandatory variable once, then converts and validates posted
        /// values. Variables that update all configurations are remembered for a later write to
        /// every configuration, unique variables are held per configuration, and the rest are
        /// queued on the shared batch. Validation errors, or a missing checkout for versioned
        /// variables, return before any commit. Unique variables are committed first in separate
        /// batches, then the shared batch. On success, a file the user had checked out is checked
        /// back in, and the model is refreshed from the vault.
        /// </summary>
        public static DataCardConfigResults UpdateConfigurations(PDM pdm, FileListModel file, List<DataCardConfig> configValues)
        {
            LocalizedValidator validator = new LocalizedValidator(pdm.Vault.Name, DBDateFormatter.GetDBDateFormat(pdm.Vault.Name));
            List<Control> controls = GetControls(pdm, file);
            bool fileLocked = file.File.IsLocked;
            bool fileIsLockedByMe = file.IsLockedByMe(pdm.User.Name);
            bool fileStaysLocked = fileLocked && fileIsLockedByMe;
            bool configsHaveErrors = false;
            // Becomes false once any posted variable that is not version-free passes validation;
            // combined with no checkout by this user, the update is refused.
            bool canBeVersionFree = true;
            DataCardConfigResults results = new DataCardConfigResults();
            results.model = file;
            IEdmBatchUpdate2 updateTask = pdm.Vault.CreateUtility(EdmUtility.EdmUtil_BatchUpdate) as IEdmBatchUpdate2;
            List<Tuple<int, object>> varsToUpdateAllConfigs = new List<Tuple<int, object>>();
            // Holds unique-variable writes keyed by configuration name, with an empty name for a
            // null one.
            Dictionary<string, List<Tuple<int, object>>> updateVarDependsOnConfs = new Dictionary<string, List<Tuple<int, object>>>();
            // Holds variable IDs whose mandatory check has already run, so each variable is
            // checked once across all posted configurations.
            List<Int32> variablesToCheckForEmpty = new List<Int32>();
            foreach (var cv in configValues)
            {
                string config = cv.configName;
                List<Tuple<int, object>> uniqueVariablesUpdatesTmp = new List<Tuple<int, object>>();
                Dictionary<int, String> values = cv.values;
                foreach (var control in controls)
                {
                    if (control.Variable == null)
                    {
                        continue;
                    }
                    int variableID = control.VariableID;
                    // Without the user's own checkout, only version-free variables can be written:
                    // the others are skipped unless a value was posted for them, which is refused
                    // below as needing a checkout.
                    if (!fileStaysLocked && !control.Variable.VersionFree && !values.ContainsKey(variableID))
                    {
                        continue;
                    }
                    if (control.IsReadOnly)
                    {
                        continue;
                    }
                    List<String> invalidConfigs = null;
                    if (control.Variable.Mandatory && !variablesToCheckForEmpty.Contains(control.Variable.ID))
                    {
                        invalidConfigs = GetConfigsWithEmptyMandatory(control, configValues, file);
                        variablesToCheckForEmpty.Add(control.Variable.ID);
                        if (invalidConfigs.Count > 0)
                        {
                            string mandatoryError = validator.GetString("Dialogs.DataCard.Validation.MandatoryValue");
                            SetEmptyMandatoryErrors(control.Variable.ID, invalidConfigs, mandatoryError, results);
                            configsHaveErrors = true;
                            // This skips the control only for the current configuration. Because
                            // configsHaveErrors stays true, every later value is still validated
                            // to collect its messages but is never queued.
                            continue;
                        }
                    }
                    string value;
                    if (!values.TryGetValue(variableID, out value))
                    {
                        continue;
                    }
                    // A variable that updates all configurations is queued once, from the first
                    // configuration that posted it.
                    if (varsToUpdateAllConfigs.Any(t => t.Item1 == control.VariableID))
                    {
                        continue;
                    }
                    canBeVersionFree = canBeVersionFree && control.Variable.VersionFree;
                    object idForUpdate = null;
                    // The validation call comes before the OR, so it runs even after an earlier
                    // error and adds its own messages.
                    configsHaveErrors = !validator.ConvertAndValidate(value, control, out idForUpdate) || configsHaveErrors;
                    if (configsHaveErrors)
                    {
                        continue;
                    }
                    // Such a variable is also written for the current configuration below, unless
                    // it is unique, and again for every configuration after the loop.
                    if (control.UpdatesAllConfigurations)
                    {
                        varsToUpdateAllConfigs.Add(new Tuple<int, object>(control.VariableID, idForUpdate));
                    }                   
                    if (control.Variable.Unique)
                    {
                        uniqueVariablesUpdatesTmp.Add(new Tuple<int, object>(control.VariableID, idForUpdate));
                        continue;
                    }
                    updateTask.SetVar(file.File.ID, control.VariableID, ref idForUpdate, config, 0);
                }
                // Messages are attributed to the configuration just processed, and
                // ValidationErrors is cleared before the next configuration.
                if (configsHaveErrors)
                {
                    if (validator.ValidationErrors.Count > 0)
                    {
                        SetConfigErrors(results, validator.ValidationErrors, config);
                    }
                    if (validator.GlobalValidationErrors.Count > 0)
                    {
                        SetGlobalErrors(results, validator.GlobalValidationErrors);
                    }
                    validator.ValidationErrors = null;
                }
                if (uniqueVariablesUpdatesTmp.Count > 0)
                {
                    // Dictionary.Add throws ArgumentException if two posted entries with unique
                    // updates share a configuration name, with null counting as empty.
                    updateVarDependsOnConfs.Add(config ?? String.Empty, uniqueVariablesUpdatesTmp);
                }
            }
            if (!canBeVersionFree && !fileIsLockedByMe)
            {
                configsHaveErrors = true;
                results.messages.Add(LocalizationManager.GetLocalizedString("Errors.File.MustBeCheckedOut"));
            }
            if (configsHaveErrors)
            {
                return results;
            }
            // Writes each remembered value to every configuration the file reports, using the same
            // shared batch.
            if (varsToUpdateAllConfigs.Count > 0)
            {
                List<string> allConfigs = GetConfigurations(file.File);
                foreach (var v in varsToUpdateAllConfigs)
                {
                    foreach (string c in allConfigs)
                    {
                        object idForUpdate = v.Item2;
                        updateTask.SetVar(file.File.ID, v.Item1, ref idForUpdate, c, 0);
                    }
                }
            }
            EdmBatchError2[] errors = null;
            EdmCallbackImpl edmCallback = new EdmCallbackImpl();
            // Each configuration's unique variables get their own batch, committed at once. Batch
            // errors are turned into vault error descriptions keyed by variable ID and recorded
            // for that configuration.
            if (updateVarDependsOnConfs.Count > 0)
            {
                foreach (var item in updateVarDependsOnConfs)
                {
                    IEdmBatchUpdate2 updateTaskConfig = pdm.Vault.CreateUtility(EdmUtility.EdmUtil_BatchUpdate) as IEdmBatchUpdate2;
                    foreach (var v in item.Value)
                    {
                        object idForUpdate = v.Item2;
                        updateTaskConfig.SetVar(file.File.ID, v.Item1, ref idForUpdate, item.Key, 0);
                    }
                    EdmBatchError2[] uniqueBatchErrors = null;
                    updateTaskConfig.CommitUpdate(out uniqueBatchErrors, edmCallback);
                    if (uniqueBatchErrors != null && uniqueBatchErrors.Count() > 0)
                    {
                        Dictionary<int, String> batchErrors = new Dictionary<int, string>();
                        foreach (var e in uniqueBatchErrors)
                        {
                            String strErrorCode = "";
                            String description = "";
                            pdm.Vault.GetErrorString(e.mlErrorCode, out strErrorCode, out description);
                            batchErrors.Add(e.mlVariableID, description);
                        }
                        SetConfigErrors(results, batchErrors, item.Key);
                    }
                }
            }
            // Any failure among the unique commits stops the call before the shared batch is
            // committed.
            if (results.errors.Count > 0)
            {
                return results;
            }
            // An exception from the commit becomes a message, and errors stays null in that case.
            try
            {
                updateTask.CommitUpdate(out errors, edmCallback);
            }
            catch (System.Runtime.InteropServices.COMException comex)
            {
                results.messages.Add(comex.Message);
            }
            catch (Exception ex)
            {
                results.messages.Add(ex.Message);
            }

            // Each batch error is reported against the posted configurations of its variable, or
            // as a global error for a variable that updates all configurations. Errors for
            // variables without a posted value or a matching control add nothing.
            if (errors != null && errors.Count() > 0)
            {
                foreach (var error in errors)
                {
                    string strErrorCode = "";
                    string description = "";
                    pdm.Vault.GetErrorString(error.mlErrorCode, out strErrorCode, out description);
                    var updatedConfigsForVariable = GetUpdatedConfigs(error.mlVariableID, configValues);
                    if (updatedConfigsForVariable.Count > 0)
                    {
                        Control control = controls.Find(c => c.VariableID == error.mlVariableID);
                        if (control != null)
                        {
                            if (!control.UpdatesAllConfigurations)
                            {
                                updatedConfigsForVariable.ForEach(config =>
                                {
                                    SetConfigErrors(results, new Dictionary<int, String> { { error.mlVariableID, description } }, config.Item1);
                                });
                            }
                            else
                            {
                                SetGlobalErrors(results, new Dictionary<int, String> { { control.VariableID, description } });
                            }
                        }
                    }
                }
                return results;
            }
            if (results.messages.Count > 0)
            {
                return results;
            }

            // Only a file this user had checked out is refreshed, has its model properties reset
            // and is checked back in with a localized comment.
            if (fileIsLockedByMe)
            {
                file.File.Refresh();
                file.SetFileProperties(pdm, file.File);
                IEdmBatchUnlock unlockTask = (IEdmBatchUnlock)pdm.Vault.CreateUtility(EdmUtility.EdmUtil_BatchUnlock);
                EdmSelItem selItem = new EdmSelItem();
                selItem.mlDocID = file.File.ID;
                selItem.mlProjID = file.Folder.ID;
                EdmSelItem[] selItems = {
                         selItem};
                unlockTask.AddSelection(pdm.Vault as EdmVault5, ref selItems);
                unlockTask.Comment = LocalizationManager.GetLocalizedString("Dialogs.DataCard.BatchUnlock.Comment");
                int versionMajor = 0;
                int versionMinor = 0;
                pdm.Vault.GetVersion(ref versionMajor, ref versionMinor);
                // Versions after 15.3 take the newer branch. The older branch gets the latest
                // version first and uses different CreateTree flags.
                if (versionMajor > 15 || (versionMajor == 15 && versionMinor > 3))
                {
                    unlockTask.CreateTree(0, 4097, null);
                }
                else
                {
                    PDMUtility.GetLatest(pdm, ref selItems);
                    unlockTask.CreateTree(0, 1, null);
                }          
                object[] items;
                (unlockTask as IEdmRefItemContainer).GetItems(EdmRefItemType.EdmRefItem_Refs, out items);
                if (items != null && items.Length > 0)
                {
                    foreach (IEdmRefItem refItem in items)
                    {
                        object messageObj, resultVal;
                        refItem.GetProperty(EdmRefItemProperty.EdmRefItemProperty_ResultMessage, out messageObj);
                        refItem.GetProperty(EdmRefItemProperty.EdmRefItemProperty_Result, out resultVal);
                        EPDM.Interop.EPDMResultCode.EdmResultErrorCodes_e res = (EPDM.Interop.EPDMResultCode.EdmResultErrorCodes_e)resultVal;
                        if ((int)resultVal != 0)
                        {
                            // Failed to perform the operation on item
                            if (res == EPDM.Interop.EPDMResultCode.EdmResultErrorCodes_e.E_EDM_FILE_MIGRATED_TO_PLATFORM)
                            {
                                results.messages.Add(messageObj.ToString());
                            }
                        }
                    }
                }
                if (results.messages.Count > 0)
                {
                    return results;
                }
                // After the unlock, the model no longer shows the file as checked out by anyone.
                unlockTask.UnlockFiles(0, null);
                file.CheckedOutBy = null;
            }
            IEdmFolder5 folder = null;
            // The file is fetched again by its local path so the model gets the current version
            // and lock state. LockedBy and CheckedOutBy both become the locking user's name, or
            // empty when the file is unlocked.
            IEdmFile5 edmFile = pdm.Vault.GetFileFromPath(pdm.Vault.GetLocalVaultPath(file.Path), out folder);
            results.model.Version = edmFile.CurrentVersion;
            results.model.Locked = edmFile.IsLocked;
            results.model.LockedBy = results.model.Locked ? edmFile.LockedByUser.Name : "";
            results.model.CheckedOutBy = results.model.Locked ? edmFile.LockedByUser.Name : "";
            long size;
            object date;
            ((IEdmFileInternal)file.File).InternalGetFileSizeAndDate(out size, out date);
            // DateTime.Parse reads the date's text with the current culture.
            results.model.Modified = DateTime.Parse(date.ToString());
            results.success = true;
            return results;
        }

    }
}
