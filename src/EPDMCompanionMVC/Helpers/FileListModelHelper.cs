/*
 * Turns file-list models, vault users and folders into JSON or JavaScript text for views, and
 * computes route values for links. User rights are read from the vault's user manager: system
 * rights, a few settings-driven flags, and the names of states whose permissions carry the
 * comment-required bit. Those state names come from the user and each of their groups through a
 * shared comma flag. Folder rights come from HasRightsEx on the folder resolved from a decoded
 * path. AppendModelJS writes each file or folder object for both forms of GenerateJS, appending
 * allowed transitions for files only.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using EPDM.Interop.epdm;
using EPDMCompanionMVC.Models;
using System.Text;
using EPDMCompanionMVC.Utilities;
using EPDMCompanionMVC.Extensions;

namespace EPDMCompanionMVC.Helpers
{
    /// <summary>
    /// Provides helper methods for constructing controls from FileListModel
    /// instances.
    /// </summary>
    public static class FileListModelHelper
    {
        /// <summary>
        /// These are bit masks: the first is tested against EdmStatePermission.mlEdmRightFlag, and
        /// the folder ones are passed to HasRightsEx.
        /// </summary>
        private const int RIGHT_STATE_COMMENT_REQUIRED = 0x4000000;
        private const int RIGHT_FOLDER_ADD_FILE = 0x8;
        private const int RIGHT_FOLDER_ADD_SUBFOLDER = 0x1000000;
        private const int RIGHT_FOLDER_PRIVATE_STATE = 0x400000;
        private const int RIGHT_FOLDER_PRIVATE_STATE_CONTENTS = 0x20000000;

        /// <summary>
        /// The model is ignored; this extension form only lets a view reach the principal-and-vault
        /// overload from a model.
        /// </summary>
        public static MvcHtmlString GenerateUserRightsJS(
            this FileListModel model,
            IVaultPrincipal principal,
            PDM pdm)
        {
            return GenerateUserRightsJS(principal, pdm);
        }

        /// <summary>
        /// Appends each flagged state name as a quoted JSON string on its own line. addComma is
        /// shared across calls, so the user's entries and every group's entries form one
        /// comma-separated array body. An empty permission array adds nothing.
        /// </summary>
        public static void ReadAndAddStatePermissions(
            PDM pdm, 
            EdmStatePermission[] statePerms, 
            ref StringBuilder outString, 
            ref bool addComma)
        {
            if(statePerms.Length > 0)
            {
                foreach (EdmStatePermission statePerm in statePerms)
                {
                    if ((statePerm.mlEdmRightFlag & RIGHT_STATE_COMMENT_REQUIRED) != 0) // Requires comment to leave state
                    {
                        // If the vault does not implement IEdmWorkflow5, flagged states are
                        // skipped without output.
                        var workflowManager = pdm.Vault as IEdmWorkflow5;
                        if (workflowManager != null)
                        {
                            IEdmState5 state = workflowManager.GetState(statePerm.mlStateID);
                            // Names are HTML-encoded and their backslashes doubled for the JSON
                            // string, so a state named A\B is written as "A\\B".
                            string reviewedStateName = System.Web.HttpUtility.HtmlEncode(state.Name).Replace("\\", "\\\\");
                            // The duplicate check looks for the whole quoted entry, which ends its
                            // own line, so only a name already in the list is skipped.
                            if (state.Name != null && state.Name != "." && !outString.ToString().Contains("\"" + reviewedStateName + "\"" + Environment.NewLine))
                            {
                                // Only the first entry lacks a leading comma: states Review then
                                // Approve give "Review" and ,"Approve" on successive lines.
                                outString.AppendLine((addComma ? ",\"" : "\"") + reviewedStateName + "\"" );

                                if (!addComma)
                                { 
                                    addComma = true;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Generates a user rights json object.
        /// 
        /// Filters rights based on current view and/or criteria.
        /// </summary>
        /// <returns></returns>
        public static MvcHtmlString GenerateUserRightsJS(IVaultPrincipal principal, PDM pdm)
        {
            StringBuilder output = new StringBuilder();

            // Each missing input throws a plain Exception before anything is read for the user.
            if (pdm == null)
            {
                throw new Exception("PDM was null.");
            }

            if (pdm.Vault == null)
            {
                throw new Exception("PDM.Vault was null.");
            }

            if (principal == null)
            {
                throw new Exception("principal was null.");
            }

            if (string.IsNullOrEmpty(principal.Username))
            {
                throw new Exception("principal.Username was null.");
            }

            var userManager = pdm.Vault as IEdmUserMgr5;
            IEdmUser7 user7 = null;

            if (userManager == null)
            {
                throw new Exception("Vault was null.");
            }

            // The leading blank line is part of the output whether or not the user is found.
            output.AppendLine();
            // An unknown username is not an error; the result is then just an empty object, "{ }".
            IEdmUser5 user = userManager.GetUser(principal.Username);
            
            if (user != null)
            {
                // The user is fetched again by ID as IEdmUser7, which supplies the Name and
                // HasSysRightEx used below.
                user7 = userManager.GetUser(user.ID) as IEdmUser7;

                // Opens the user object. Name and vault are JavaScript-string-encoded, and license
                // is written as its ToString text.
                output.AppendLine("\t{ \"name\": \"" + HttpUtility.JavaScriptStringEncode(user7.Name) +
                    "\", \"license\": \"" + principal.License.ToString() + "\", \"vault\": \"" + HttpUtility.JavaScriptStringEncode(principal.Vault) + "\", ");

                output.AppendLine("\t\t\"rights\": {");
                // Each right below is written only when held, prefixed with ", " once an earlier
                // key exists. A right that is not held leaves its key out rather than writing
                // false.
                bool requiresComma = false;

                //Check System level permissions
                if (user7.HasSysRightEx(EdmSysPerm.EdmSysPerm_ForceCheckinComment))
                {
                    if (requiresComma)
                    {
                        output.Append(", ");
                    }

                    output.AppendLine("\t\t\t\"OptionalVersionComments\": true");
                    requiresComma = true;
                }

                if (user7.HasSysRightEx(EdmSysPerm.EdmSysPerm_ForceStateChangeComment))
                {
                    if (requiresComma)
                    {
                        output.Append(", ");
                    }
                    output.AppendLine("\t\t\t\"OptionalStateComments\": true");
                    requiresComma = true;
                }


                // AllowDownload appears only when the settings do not deny downloads for this
                // vault.
                if (!Settings.DenyDownload(pdm.Vault))
                {
                    if (requiresComma)
                    {
                        output.Append(", ");
                    }
                    output.AppendLine("\t\t\t\"AllowDownload\": true");
                    requiresComma = true;
                }

                var internalRights = pdm.Vault as EPDM.Interop.EdmInternal.IEdmVaultInternal2;
                // This key needs all three conditions: the internal vault interface, a passing
                // permission check, and Settings.AlwaysAllowVersion being false. Otherwise the key
                // is omitted.
                if (internalRights != null && internalRights.GetLoggedInUserSVPermission(11) && !Settings.AlwaysAllowVersion) //11 get_latest_version
                {
                    if (requiresComma)
                    {
                        output.Append(", ");
                    }
                    output.AppendLine("\t\t\t\"AlwaysAllowLatest\": true");
                    requiresComma = true;
                }

                // Without IEdmUserMgr9, the VersionCommentsRequiredForStates key is left out
                // entirely.
                var permissionManager = pdm.Vault as IEdmUserMgr9;

                if (permissionManager != null)
                {
					var userRights = new EdmStatePermission[1];
                    // The placeholder array is replaced by the out result.
                    permissionManager.GetStatePermissions(user.ID, EdmObjectType.EdmObject_User, 0, out userRights);

					// The array key is always emitted in this branch, so it takes a comma whenever
					// an earlier right was written.
					if (requiresComma)
					{
						output.Append(", ");
					}
					
                    //Get State Rights
                    output.AppendLine("\t\t\t\"VersionCommentsRequiredForStates\": [");

                    //Create a boolean to track multiply entries. Used to Add Commas in JSON
					var addComma = false;

                    //Read the user rights
                    ReadAndAddStatePermissions(pdm, userRights, ref output, ref addComma);

                    //Get the Groups the user is in
                    object[] groupMemberships = new object[0];
					var user10 = user as IEdmUser10;
                    user10.GetGroupMemberships(out groupMemberships);
                    // Group permissions go through the same addComma flag and duplicate check, so
                    // a state flagged for both the user and a group is listed once.
                    foreach (IEdmUserGroup8 group in groupMemberships)
                    {
                        // Get the rights for this group
                        permissionManager.GetStatePermissions(group.ID, EdmObjectType.EdmObject_UserGroup, 0, out userRights);

                        ReadAndAddStatePermissions(pdm, userRights, ref output, ref addComma);
                    }

					output.AppendLine("]");
				}

				output.AppendLine("\t\t}");
            }

            // Closes the user object, or writes an empty one when the username was not found.
            output.AppendLine(user != null ? "\t}" : "\t{ }");

            return new MvcHtmlString(output.ToString());
        }

        /// <summary>
        /// Generates a model rights json object.
        /// 
        /// Filters rights based on current view and/or criteria.
        /// </summary>
        /// <returns></returns>
        public static MvcHtmlString GenerateModelRightsJS(PDM pdm, string path)
        {
            StringBuilder output = new StringBuilder();
            // The path is decoded before being mapped to a local vault folder.
            path = path.DecodePath();

            //validate path
            string localPath = pdm.Vault.GetLocalVaultPath(path);

            // A folder that is not found still yields valid JSON with empty rights, { "rights":
            // {}}, rather than throwing.
            IEdmFolder5 folder = pdm.Vault.GetFolderFromPath(localPath);
            bool requiresComma = false;

            // With both rights held, the result is { "rights": {"addFile": true,"addFolder":
            // true}}; rights not held are omitted.
            output.Append("{ \"rights\": {");
            if (folder != null)
            {
                //Check folder permissions
                if (folder.HasRightsEx(RIGHT_FOLDER_ADD_FILE, 0))
                {
                    output.Append("\"addFile\": true");
                    requiresComma = true;
                }

                if (folder.HasRightsEx(RIGHT_FOLDER_ADD_SUBFOLDER, 0))
                {
                    if(requiresComma)
                    {
                        output.Append(',');
                    }
                    output.Append("\"addFolder\": true");
                    requiresComma = true;
                }
            }
            output.AppendLine("}}");
            return new MvcHtmlString(output.ToString());
        }

        /// <summary>
        /// Creates a dictionary object containing flags for the
        /// different permission levels.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static Dictionary<string, bool> GenerateFolderRights(PDM pdm, string path)
        {
            path = path.DecodePath();
            
            //validate path
            var localPath = pdm.Vault.GetLocalVaultPath(path);
            IEdmFolder5 folder = pdm.Vault.GetFolderFromPath(localPath);
            var flags = new Dictionary<string, bool>();

            // Unlike GenerateModelRightsJS, a missing folder throws DirectoryNotFoundException
            // here. A found folder always gets all four keys, each true or false.
            if(folder != null)
            {
                flags.Add("addFile", folder.HasRightsEx(RIGHT_FOLDER_ADD_FILE, 0));
                flags.Add("addFolder", folder.HasRightsEx(RIGHT_FOLDER_ADD_SUBFOLDER, 0));
                flags.Add("privateState", folder.HasRightsEx(RIGHT_FOLDER_PRIVATE_STATE, 0));
                flags.Add("privateStateContents", folder.HasRightsEx(RIGHT_FOLDER_PRIVATE_STATE_CONTENTS, 0));
            }
            else
            {
                throw new System.IO.DirectoryNotFoundException("Folder not found in vault.");
            }

            return flags;
        }

        private const string FILELIST_VARIABLE = "Xpdm.state.itemList";
        /// <summary>
        /// id and stateID are written unquoted, so they must be numeric; checkedOut takes a literal
        /// true or false.
        /// </summary>
        private const string FORMAT_FILE_LISTING = "  \"id\": {0}, \"name\": \"{1}\", \"path\": \"{2}\", \"vault\": \"{3}\"";
        private const string FORMAT_FILE_INFO = "     \"type\": \"{0}\", \"checkedOut\": {1}, \"stateID\": {2}, \"stateName\": \"{3}\"";
        /// <summary>
        /// Renders name['key'] = value; for example Xpdm.state.itemList['7'] = {…};
        /// </summary>
        private const string ASSOCIATIVE_PROPERTY = "{0}['{1}'] = {2};\n";
        private const string SEPARATOR = ",\n";

        /// <summary>
        /// Outputs a JavaScript snippet that reads an indexed array and
        /// appends elements in it.
        /// </summary>
        /// <param name="model">The model to render into a JS snippet.</param>
        /// <param name="i">
        /// Number of this index in the array. This is given by 
        /// model.Id which is guaranteed unique.
        /// </param>
        /// <returns>The JS snippet.</returns>
        public static MvcHtmlString GenerateJS(this FileListModel model, int i, string outputName, IVaultPrincipal vault)
        {
            StringBuilder markup = new StringBuilder();

            AppendModelJS(markup, model, vault);

            return new MvcHtmlString(string.Format(ASSOCIATIVE_PROPERTY, 
                outputName,
                i, 
                markup.ToString()));
        }

        /// <summary>
        /// Generates JS using FILELIST_VARIABLE.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="i"></param>
        /// <param name="vault"></param>
        /// <returns></returns>
        public static MvcHtmlString GenerateJS(this FileListModel model, int i, IVaultPrincipal vault)
        {
            return GenerateJS(model, i, FILELIST_VARIABLE, vault);
        }

        /// <summary>
        /// Generates a JSON array object containing each model.
        /// The Model IDs are used as indeces.
        /// </summary>
        /// <param name="models"></param>
        /// <returns></returns>
        public static string GenerateJS(List<FileListModel> models, IVaultPrincipal vault)
        {
            //Make big string
            StringBuilder markup = new StringBuilder();
            // Models are de-duplicated by their Id text, and only the first model with a given Id
            // is written.
            List<string> addedItems = new List<string>();

            foreach (FileListModel model in models)
            {
                if (!addedItems.Contains(model.Id.ToString()))
                {
                    // The bracket opens with the first written model; each later one is preceded
                    // by ",\n".
                    if (markup.Length == 0)
                    {
                        markup.Append("[");
                    }
                    else
                    {
                        markup.Append(SEPARATOR);
                    }

                    //Write JSON object to file
                    AppendModelJS(markup, model, vault);
                    addedItems.Add(model.Id.ToString());
                }
            }

            // An empty list yields "[]" plus a newline; otherwise the open array is closed. Ids 5,
            // 5 and 9 give an array of two objects.
            markup.AppendLine(markup.Length == 0 ? "[]" : "]");

            addedItems.Clear();

            return markup.ToString();
        }
        
        /// <summary>
        /// Appends a JSON array where each element is an available transition based
        /// on the model.
        /// </summary>
        /// <param name="sb"></param>
        /// <param name="model"></param>
        public static void AppendTransitionsJSON(StringBuilder sb, List<FileTransition> availableTransitions)
        {
            StringBuilder transitionsArray = new StringBuilder();

            //Outputs a JSON object availableStates containing an element for each model in models
            foreach (FileTransition transition in availableTransitions)
            {
                // Disallowed transitions are left out entirely, and commas go only between written
                // items.
                if (transition.Allowed)
                {
                    if (transitionsArray.Length != 0)
                    {
                        transitionsArray.Append(',');
                    }

                    // Doubled braces are literal braces in the format string.
                    const string singleItem = "\n{{ \"id\": \"{0}\", \"name\": \"{1}\", \"icon\": \"{2}\", \"viewName\": \"{3}\", \"authRequired\": {4}, \"isRevoke\": {5} }} ";
                    // authRequired is false for revoke transitions even when the transition needs
                    // authentication. Authentication true with Revoke true gives authRequired
                    // false and isRevoke true.
                    transitionsArray.AppendFormat(singleItem,
                        transition.ID.ToString(),
                        System.Net.WebUtility.HtmlEncode(transition.Name),
                        HttpUtility.JavaScriptStringEncode(transition.Icon),
                        System.Net.WebUtility.HtmlEncode(transition.ViewName),
                        // Check if transitions is not revoke of a revoke
                        (transition.Transition.Authentication && !transition.Revoke).ToString().ToLower(),
                        transition.Revoke.ToString().ToLower());
                }
            }

            // This writes a property, not an object, so the caller must already be inside a JSON
            // object.
            sb.AppendFormat("\"availableStates\": [{0}]", transitionsArray.ToString());
        }

        //Internal method used to reduce redundant markup generation
        private static void AppendModelJS(StringBuilder sb, FileListModel model, IVaultPrincipal vault)
        {
            //Outputs a JSON object for a single model with an indexed ID
            sb.Append('{');
            // Id is written bare and the string fields are JavaScript-string-encoded. The vault
            // value comes from the principal, not the model.
            sb.AppendFormat(FORMAT_FILE_LISTING, model.Id,
                HttpUtility.JavaScriptStringEncode(model.Name),
                HttpUtility.JavaScriptStringEncode(model.Path),
                HttpUtility.JavaScriptStringEncode(vault.Vault));
            sb.Append(SEPARATOR);

            //Outputs JSON object
            if (model.Type == FileModelType.Folder)
            {
                // Folders get fixed placeholder info and no availableStates: type d, not checked
                // out, state 0 and an empty state name.
                sb.AppendFormat(FORMAT_FILE_INFO, "d", "false", 0, "");
            }
            else
            {
                // Files report Locked as checkedOut and are followed by their allowed transitions.
                sb.AppendFormat(FORMAT_FILE_INFO, "f", model.Locked.ToString().ToLower(), model.State.ID,
                    HttpUtility.JavaScriptStringEncode(model.State.Name));
                sb.Append(SEPARATOR);
                AppendTransitionsJSON(sb, model.AvailableTransitions);
            }

            sb.Append('}');
        }


        /// <summary>
        /// Builds anonymous route values. Without fileAsParameter, the decoded full path is used
        /// and file is null. With it, a file path such as Parts\gear.txt is split into path Parts,
        /// with backslashes turned to slashes, and file set to the model name. A folder keeps
        /// model.Path as it is.
        /// </summary>
        public static object GetRouteValues(string vault, FileListModel model, bool fileAsParameter)
        {
            string path = model.Path.DecodeValue();
            string file = null;
            if (fileAsParameter)
            {
                if (model.Type == FileModelType.File)
                {
                    path = System.IO.Path.GetDirectoryName(model.Path).Replace('\\', '/');
                    file = model.Name;
                }
                else
                {
                    path = model.Path;
                }
            }

            return new { vault = vault, path = path, file = file };
        }
    }
}
