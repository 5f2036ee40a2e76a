// Stand-in for the vault client API: errors, thrown as COMException carrying the vault's HRESULT
// (EdmResultErrorCodes_e), as the real COM API reports them.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using EPDM.Interop.EPDMResultCode;

namespace EPDM.Interop.epdm.Server
{
    internal static class Errors
    {
        public static COMException Create(EdmResultErrorCodes_e code, string message = null)
        {
            return new COMException(message ?? code.ToString(), (int)code);
        }

        public static void Throw(EdmResultErrorCodes_e code, string message = null)
        {
            throw Create(code, message);
        }

        // The EdmResultErrorCodes_e member name, or the code in hex when it names none.
        public static string Name(int code)
        {
            return Enum.GetName(typeof(EdmResultErrorCodes_e), code) ?? "0x" + code.ToString("X8");
        }

        public static string Text(int code)
        {
            string text;
            if (code == 0)
            {
                return "The operation completed successfully.";
            }
            return Texts.TryGetValue((EdmResultErrorCodes_e)code, out text)
                ? text
                : "The vault reported the error " + Name(code) + ".";
        }

        // Short English texts for the codes the stand-in raises; other codes get a generic text.
        private static readonly Dictionary<EdmResultErrorCodes_e, string> Texts = new Dictionary<EdmResultErrorCodes_e, string>
        {
            { EdmResultErrorCodes_e.E_EDM_LOGIN_FAILED, "Login failed: the user name or password is wrong." },
            { EdmResultErrorCodes_e.E_EDM_NOT_LOGGED_IN, "You are not logged in to the vault." },
            { EdmResultErrorCodes_e.E_EDM_PERMISSION_DENIED, "You do not have permission to do this." },
            { EdmResultErrorCodes_e.E_EDM_USER_BLOCKED, "The user account is disabled." },
            { EdmResultErrorCodes_e.E_EDM_INVALID_VAULT_NAME, "There is no vault with that name on this computer." },
            { EdmResultErrorCodes_e.E_EDM_INVALID_PASSWORD, "The password is wrong." },
            { EdmResultErrorCodes_e.E_EDM_INVALID_ID, "The object does not exist." },
            { EdmResultErrorCodes_e.E_EDM_INVALID_TYPE, "The object type is not supported." },
            { EdmResultErrorCodes_e.E_EDM_INVALID_NAME, "The name is not valid." },
            { EdmResultErrorCodes_e.E_EDM_NAME_ALREADY_EXISTS, "An item with that name already exists." },
            { EdmResultErrorCodes_e.E_EDM_FILE_NOT_FOUND, "The file was not found." },
            { EdmResultErrorCodes_e.E_EDM_LOCAL_FILE_NOT_FOUND, "The local file was not found." },
            { EdmResultErrorCodes_e.E_EDM_INVALID_FILE_ID, "The file does not exist in the vault." },
            { EdmResultErrorCodes_e.E_EDM_FOLDER_NOT_FOUND, "The folder was not found." },
            { EdmResultErrorCodes_e.E_EDM_FOLDER_NOT_EMPTY, "The folder is not empty." },
            { EdmResultErrorCodes_e.E_EDM_GROUP_NOT_FOUND, "The group was not found." },
            { EdmResultErrorCodes_e.E_EDM_VARIABLE_NOT_FOUND, "The variable was not found." },
            { EdmResultErrorCodes_e.E_EDM_CARD_NOT_FOUND, "There is no data card for this file type." },
            { EdmResultErrorCodes_e.E_EDM_BOM_NOT_FOUND, "The bill of materials was not found." },
            { EdmResultErrorCodes_e.E_EDM_FILE_IS_LOCKED, "The file is checked out." },
            { EdmResultErrorCodes_e.E_EDM_FILE_NOT_LOCKED_BY_YOU, "The file is not checked out by you." },
            { EdmResultErrorCodes_e.E_EDM_LOCKED_BY_ANOTHER_USER, "The file is checked out by another user." },
            { EdmResultErrorCodes_e.E_EDM_LOCKED_ON_OTHER_COMPUTER, "The file is checked out on another computer." },
            { EdmResultErrorCodes_e.E_EDM_LOCKED_IN_OTHER_FOLDER, "The file is checked out in another folder." },
            { EdmResultErrorCodes_e.E_EDM_FILE_IS_REFERENCED, "The file is referenced by other files." },
            { EdmResultErrorCodes_e.E_EDM_STATE_NOT_FOUND, "The workflow state was not found." },
            { EdmResultErrorCodes_e.E_EDM_INVALID_WORKFLOW_ID, "The workflow does not exist." },
            { EdmResultErrorCodes_e.E_EDM_INVALID_WORKFLOW_STATE_ID, "The workflow state does not exist." },
            { EdmResultErrorCodes_e.E_EDM_INVALID_WORKFLOW_TRANSITION_ID, "The workflow transition does not exist." },
            { EdmResultErrorCodes_e.E_EDM_CONDITIONS_NOT_MET, "The conditions of the transition are not met." },
            { EdmResultErrorCodes_e.E_EDM_COMMENT_NOT_ENTERED, "A comment is required for this transition." },
            { EdmResultErrorCodes_e.E_EDM_MISSING_MANDATORY_VALUE, "A mandatory value is missing." },
            { EdmResultErrorCodes_e.E_EDM_VALUE_NOT_UNIQUE, "The value must be unique." },
            { EdmResultErrorCodes_e.E_EDM_CIRCULAR_XREF, "The references form a loop." },
            { EdmResultErrorCodes_e.E_EDM_CANCELLED_BY_USER, "The operation was cancelled." },
            { EdmResultErrorCodes_e.E_EDM_IO_ERROR, "The file could not be read or written." },
            { EdmResultErrorCodes_e.E_EDM_HAS_NO_PREVIEW, "The file has no preview." },
            { EdmResultErrorCodes_e.E_EDM_SWSEC_LICENSE_CHECKIN_FAILED, "The licence could not be released." }
        };
    }
}
