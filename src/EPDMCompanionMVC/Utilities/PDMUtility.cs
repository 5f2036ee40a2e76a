/*
 * Static helpers that act on vault content through a logged-in PDM. They delete files or folders
 * item by item, batch-fetch the latest versions of selected files, map PDM error codes to
 * localized text and build each file model's available workflow transitions.
 * GetModelTransitionInfo fills a model's AvailableTransitions and fills a permission cache that
 * the caller passes in and can share across calls. GetModelTransitionCommentsFlags reads those
 * lists, so it must run afterwards; it marks transitions that need a comment using one batched
 * vault query.
 */
using EPDM.Interop.epdm;
using EPDMCompanionMVC.Extensions;
using EPDMCompanionMVC.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using EPDMCompanionMVC.SolidWorks;
using EPDMCompanionMVC.Models;

namespace EPDMCompanionMVC.Utilities
{
    public class PDMUtility
    {
        /// <summary>
        /// Processes every item even when some fail. Each outcome is written onto the item itself,
        /// and an exception only sets that item's Error.
        /// </summary>
        internal static void Delete(PDM pdm, ref DeleteParam[] items)
        {
            foreach (var item in items)
            {
                try
                {
                    IEdmFolder5 folder = null;
                    var vaultpath = pdm.Vault.GetLocalVaultPath(item.ItemPath);
                    var vaultitem = pdm.Vault.GetFileFromPath(vaultpath, out folder);
                    // A path that does not resolve to a file is taken to be a folder; only then is
                    // it looked up as a folder.
                    if (vaultitem != null) item.ItemType = ItemType.File;
                    else item.ItemType = ItemType.Folder;
                    item.ItemName = Path.GetFileName(item.ItemPath);

                    if (item.ItemType == ItemType.Folder)
                    {
                        folder = pdm.Vault.GetFolderFromPath(vaultpath);
                        var parentFolder = folder?.ParentFolder;
                        // A folder is removed through its parent's DeleteFolder, so the folder
                        // must be found before its parent can be used.
                        if (folder == null) item.Error = Localization.LocalizationManager.GetLocalizedString("Errors.VaultFolderNotFound");
                        else parentFolder.DeleteFolder(0, folder.ID, true);                        
                    }
                    else
                    {
                        if (vaultitem == null) item.Error = Localization.LocalizationManager.GetLocalizedString("Errors.VaultFileNotFound");
                        else folder.DeleteFile(0, vaultitem.ID, true);
                    }
                    // Success means no error text was set; in the catch below Succeeded is not
                    // assigned.
                    item.Succeeded = String.IsNullOrEmpty(item.Error);
                }
                catch (Exception ex)
                {
                    item.Error = ex.Message;
                }
            }
        }

        /// <summary>
        /// Returns quietly for an empty selection or a missing vault. Otherwise the selection is
        /// added, the tree is built with no get flags, and the files are fetched with a 0 handle
        /// and no callback.
        /// </summary>
        internal static void GetLatest(PDM pdm, ref EdmSelItem[] files)
        {
            if (files.Length == 0) return;
            if (pdm.Vault == null) return;
            IEdmBatchGet batchGet = (IEdmBatchGet)pdm.Vault.CreateUtility(EdmUtility.EdmUtil_BatchGet);
            if (batchGet != null)
            {
                batchGet.AddSelection(pdm.Vault as EdmVault5, ref files);
                batchGet.CreateTree(0, (int)EdmGetCmdFlags.Egcf_Nothing);
                batchGet.GetFiles(0, null);
            }
        }

        /// <summary>
        /// The two explicit codes always win. Other codes look up "Errors." plus the code, falling
        /// back to PDM's own message when the key is missing. For example, code X with no
        /// "Errors.X" entry and an empty PDM message ends at "Errors.Unknown".
        /// </summary>
        public static string GetPDMErrorMessage(string pdmErrCode, string pdmErrMessage)
        {
            string message;
            string key = "Errors." + pdmErrCode;

            if ("E_EDM_LOGIN_FAILED" == pdmErrCode) { return Localization.LocalizationManager.GetLocalizedString("Dialogs.Login.Headers.LoginFailed"); }
            else if ("E_EDM_PERMISSION_DENIED" == pdmErrCode) { return Localization.LocalizationManager.GetLocalizedString("Errors.ActionNotAllowed"); }
            else if (!Localization.LocalizationManager.TryLocalizedString(key, out message) && !String.IsNullOrEmpty(pdmErrMessage))
            {            
                message = pdmErrMessage;
            }                
            if (String.IsNullOrEmpty(message)) message = Localization.LocalizationManager.GetLocalizedString("Errors.Unknown");


            return message;
        }

        /// <summary>
        /// transitionPermissions is keyed only by transition ID. A permission is checked the first
        /// time an ID is seen, and every later model with that ID reuses the stored value.
        /// </summary>
        [STAThread]
        public static void GetModelTransitionInfo(Models.FileListModel model, IEdmVault13 v, Dictionary<int, bool> transitionPermissions)
        {
            var transitions = new List<Models.FileTransition>();

            IEdmBatchChangeState3 batchChangeState = null;

            if (v != null)
                batchChangeState = v.CreateUtility(EdmUtility.EdmUtil_BatchChangeState) as IEdmBatchChangeState3;

            // The batch utility is created only to test that it is available. Without it,
            // transitions come from the file's current state, using a plain permission check and
            // no TransitionInfo.
            if (batchChangeState == null)
            {
                IEdmState5 state = model.File.CurrentState;
                IEdmPos5 pos = state.GetFirstTransitionPosition(true);
                while (!pos.IsNull)
                {
                    IEdmTransition10 transition = state.GetNextTransition(pos) as IEdmTransition10;

                    if (!transitionPermissions.ContainsKey(transition.ID))
                        transitionPermissions.Add(transition.ID, transition.CheckPermission());

                    transitions.Add(new Models.FileTransition(transition, transitionPermissions[transition.ID], null));
                }

                model.AvailableTransitions = transitions;
                return;
            }

            // A file that does not expose the internal interface leaves the model with an empty
            // transition list.
            EPDM.Interop.EdmInternal.IEdmFileInternal file = model.File as EPDM.Interop.EdmInternal.IEdmFileInternal;
            if (file != null)
            {
                object[] availableTransitions;
                file.GetAvailableTransitions(model.File.ID, model.Folder.ID, out availableTransitions);
                if (availableTransitions != null && availableTransitions.Length > 0)
                {
                    foreach (IEdmTransition10 transition in availableTransitions)
                    {
                        if (transition != null)
                        {
                            if (!transitionPermissions.ContainsKey(transition.ID))
                                transitionPermissions.Add(transition.ID, transition.CheckProjectPermission(model.Folder.ID));

                            transitions.Add(new Models.FileTransition(transition, transitionPermissions[transition.ID], new Models.FileTransition.TransitionInfo(model.Id, model.Folder.ID, transition)));
                        }
                    }
                }
            }

            model.AvailableTransitions = transitions;
        }

        /// <summary>
        /// Sends one query for all files and all distinct transition names. The flags come back as
        /// a flat array with one row per file, so file 1 and name 2 out of 3 names sit at 1*3+2 =
        /// 5.
        /// </summary>
        public static void GetModelTransitionCommentsFlags(List<Models.FileListModel> models, IEdmVault20 v, int userID)
        {
            var NamesMapping = new Dictionary<string, string>();
            var transitionsModels = new Dictionary<int, Dictionary<string, Models.FileTransition>>();

            // Gather all on models unique transitions and map them to the model's file ID
            foreach (var model in models)
                transitionsModels[model.Id] = new Dictionary<string, Models.FileTransition>();

            foreach (var model in models)
            {
                foreach (var transition in model.AvailableTransitions)
                {
                    // Used as a set, so each transition name appears once in transitionNames
                    // whatever the number of models that share it.
                    NamesMapping[transition.Name] = transition.Name;
                    transitionsModels[model.Id][transition.Name] = transition;
                }
            }

            var fileIds = models.Select(o => o.Id).ToArray();
            var transitionNames = NamesMapping.Keys.ToArray();

            var permissions = v.GetTransitionCommentPermissions(userID, fileIds, transitionNames);

            for (int fileIndex = 0; fileIndex < fileIds.Length; fileIndex++)
            {
                for (int transitionIndex = 0; transitionIndex < transitionNames.Length; transitionIndex++)
                {
                    // The TryGetValue guard is needed because the query covers every name for
                    // every file, including names the file does not offer.
                    if (permissions[fileIndex * transitionNames.Length + transitionIndex]
                        && transitionsModels[fileIds[fileIndex]].TryGetValue(transitionNames[transitionIndex], out var transition))
                    {
                        // Only sets flags to true; transitions not marked keep whatever
                        // CommentRequired value they already had.
                        transition.CommentRequired = true;
                    }
                }
            }
        }
    }
}
