/*
 * Wraps a workflow transition for the file views: its source and target states, permission, icon
 * and display name. For parallel transitions, TransitionInfo carries the required and committed
 * approval counts and a revoke flag. A required count of -1 leaves the transition ordinary; any
 * other count replaces the display name with a localized header showing either the revoke text or
 * approvals such as 1 of 3. CheckParallelTransitions refreshes the same values from the vault for
 * a given file and folder. Legacy icon resource names are mapped to current icon names.
 */
using EPDMCompanionMVC.Localization;

using EPDM.Interop.epdm;
using System;

namespace EPDMCompanionMVC.Models
{
    //Represents a transition that a file can take from one file state to another.
    public class FileTransition
    {
        /// <summary>
        /// Plain holder for approval data, filled either from the interop struct or by querying a
        /// transition.
        /// </summary>
        public class TransitionInfo
        {
            public short mbIsRevoke;

            public int mlCommitsNum;

            public int mlRequiredNum;

            public string moDescription;

            public string moIcon;

            public string moName;

            public TransitionInfo()
            {
            }

            public TransitionInfo(EdmChangeStateTransitionInfo info)
            {
                this.mbIsRevoke = info.mbIsRevoke;
                this.mlCommitsNum = info.mlCommitsNum;
                this.mlRequiredNum = info.mlRequiredNum;
                this.moDescription = info.moDescription;
                this.moIcon = info.moIcon;
                this.moName = info.moName;
            }

            public TransitionInfo(int docId, int projectId, IEdmTransition10 info)
            {
                bool mbIsRevoke = false;
                // Only parallel transitions query approval counts for the document and project;
                // other types get -1 for both, which FileTransition reads as not parallel.
                if (EdmTransitionType.EdmTransType_Parallel == info.TransitionType)
                {
                    info.GetParallelTransitionInfo(docId, projectId, out this.mlRequiredNum, out this.mlCommitsNum, out mbIsRevoke);
                }
                else
                {
                    this.mlRequiredNum = -1;
                    this.mlCommitsNum = -1;
                }
                // The revoke flag is stored as 0 or 1.
                this.mbIsRevoke = Convert.ToInt16(mbIsRevoke);
                this.moIcon = info.ToState.IconName;
                this.moName = info.Name;
            }
        }

        public FileTransition(IEdmTransition10 trans, bool? allowed, FileTransition.TransitionInfo info)
        {
            this.Transition = trans;
            this.FromID = trans.FromState.ID;
            this.To = new FileState(trans.ToState);
            this.Name = trans.Name;
            this.ID = trans.ID;
            // Permission comes from the given value when there is one, otherwise from the
            // transition's own CheckPermission.
            if (allowed.HasValue)
            {
                this.Allowed = allowed.Value;
            }
            else
            {
                this.Allowed = trans.CheckPermission();
            }
            this.Icon = this.TranslateToNewName(trans.ToState.IconName);
            this.ViewName = trans.Name;
            // CommentRequired starts false and changes only through its public setter.
            this.CommentRequired = false;
            this.TransitionType = trans.TransitionType;
            if (info != null)
            {
                this.ApproversRequired = info.mlRequiredNum;
                this.NumApproved = info.mlCommitsNum;
                if (info.mbIsRevoke != 0)
                {
                    this.Revoke = true;
                }
                // A required count other than -1 marks the transition as parallel. A revoke shows
                // the localized revoke header with the undo icon; otherwise the header shows the
                // name with the approved and required counts, for example 2 and 3.
                if (this.ApproversRequired != -1)
                {
                    this.TransitionType = EdmTransitionType.EdmTransType_Parallel;
                    if (this.Revoke)
                    {
                        this.ViewName = string.Format(LocalizationManager.GetLocalizedString("Dialogs.ChangeState.Headers.Revoke"), Transition.Name);
                        this.Icon = this.TranslateToNewName("167");
                    }
                    else
                    {
                        this.ViewName = string.Format(LocalizationManager.GetLocalizedString("Dialogs.ChangeState.Headers.ParallelTransitionApprovedOfRequired"), Transition.Name, this.NumApproved, this.ApproversRequired);
                        this.Icon = this.TranslateToNewName(this.Transition.ToState.IconName);
                    }
                }
            }
        }

        //Is authentication required to execute this transition?

        public bool AuthRequired
        {
            // A revoke never requires authentication, whatever the transition's own setting.
            get { return Transition.Authentication && !Revoke; }
        }

        public bool CommentRequired { get; set; }

        public IEdmTransition10 Transition { get; private set; }

        public int FromID { get; private set; }

        public FileState To { get; private set; }

        public string Name { get; private set; }

        public string ViewName { get; private set; }

        public int ID { get; private set; }
        public bool Allowed { get; private set; }

        public string Icon { get; private set; }

        public EdmTransitionType TransitionType { get; private set; }

        public int ApproversRequired { get; private set; }

        public int NumApproved { get; private set; }

        public bool Revoke { get; private set; }

        /// <summary>
        /// Refreshes the transition, then re-reads permission for the folder and approval data for
        /// the file. The view name and icon are rebuilt by the same rules as in the constructor;
        /// when the required count is -1, TransitionType, ViewName and Icon keep their earlier
        /// values.
        /// </summary>
        public void CheckParallelTransitions(int fileID, int folderID)
        {
            int requiredAppr = -1;
            int approversAppr = 0;
            bool isRevoked = false;
            Transition.Refresh();
            Allowed = Transition.CheckProjectPermission(folderID);
            Transition.GetParallelTransitionInfo(fileID, folderID, out requiredAppr, out approversAppr, out isRevoked);
            ApproversRequired = requiredAppr;
            NumApproved = approversAppr;
            Revoke = isRevoked;
            if (requiredAppr != -1)
            {
                TransitionType = EdmTransitionType.EdmTransType_Parallel;
                if (Revoke)
                {
                    ViewName = string.Format(LocalizationManager.GetLocalizedString("Dialogs.ChangeState.Headers.Revoke"), Transition.Name);
                    Icon = TranslateToNewName("167");

                }
                else
                {
                    ViewName = string.Format(LocalizationManager.GetLocalizedString("Dialogs.ChangeState.Headers.ParallelTransitionApprovedOfRequired"), Transition.Name, approversAppr, requiredAppr);
                    this.Icon = TranslateToNewName(this.Transition.ToState.IconName);
                }
            }
        }

        /// <summary>
        /// Maps legacy status-icon resource names to current icon names. "167" maps to the undo
        /// icon used for revokes, and any unknown name is returned unchanged.
        /// </summary>
        private string TranslateToNewName(string oldName)
        {
            switch (oldName)
            {
                case "IDI_STATUS_ICON1":
                    return "I_YellowLight_16";
                case "IDI_STATUS_ICON2":
                    return "I_Task_20";
                case "IDI_STATUS_ICON3":
                    return "I_CheckMark_16";
                case "IDI_STATUS_ICON4":
                    return "I_WfComputer_16";
                case "IDI_STATUS_ICON5":
                    return "I_DumpBin_16";
                case "IDI_STATUS_ICON6":
                    return "I_Edit_16";
                case "IDI_STATUS_ICON7":
                    return "I_Search_16";
                case "IDI_STATUS_ICON8":
                    return "I_Flag_16";
                case "IDI_STATUS_ICON9":
                    return "I_Greenlight_16";
                case "IDI_STATUS_ICON10":
                    return "I_Oink_16";
                case "IDI_STATUS_ICON11":
                    return "I_Ok3_16";
                case "IDI_STATUS_ICON12":
                    return "I_RedLight_16";
                case "IDI_STATUS_ICON13":
                    return "I_Snooze_16";
                case "IDI_STATUS_ICON14":
                    return "I_Spanner_16";
                case "IDI_STATUS_ICON15":
                    return "I_Stop_16";
                case "IDI_STATUS_ICON16":
                    return "I_ThumbsDown_16";
                case "IDI_STATUS_ICON17":
                    return "I_ThumbsUp_16";
                case "IDI_STATUS_ICON18":
                    return "I_Car_16";
                case "IDI_STATUS_ICON19":
                    return "I_Workflow_16";
                case "IDI_STATUS_ICON20":
                    return "I_Notification_16";
                case "IDI_STATUS_ICON21":
                    return "I_Document_16";
                case "IDI_STATUS_ICON22":
                    return "I_GreenFlag_16";
                case "IDI_STATUS_ICON23":
                    return "I_RedFlag_16";
                case "IDI_STATUS_ICON24":
                    return "I_YellowFlag_16";
                case "IDI_STD_TOOLBAR":
                    return "I_ContentHeaderConfigureToolbox_16";
                case "IDI_DEFAULT_STATUS_ICON":
                    return "I_DefaultStatus_16";
                case "167":
                    return "I_StandardUndo_16";
                case "189":
                    return "Sheet.ico";
                default:
                    return oldName;
            }
        }
    }
}
