/*
 * Reads a vault file's history through the PDM history utility and maps each entry to a
 * FileHistory model. GetHistory adds the file to the utility, fetches the sorted entries and
 * passes each one to BuildModel, which fills in the fields and a localized event description.
 */
using EPDM.Interop.epdm;
using EPDMCompanionMVC.Localization;
using EPDMCompanionMVC.Models;
using System;
using System.Collections.Generic;
using System.Web;

namespace EPDMCompanionMVC.Services
{
    public class HistoryService
    {
        public static List<FileHistory> GetHistory(FileListData file, IEdmVault8 vault)
        {
            IEdmHistory history = (IEdmHistory)vault.CreateUtility(EdmUtility.EdmUtil_History);
            IEdmHistory5 history5 = history as IEdmHistory5;
            List<FileHistory> fileHistories = new List<FileHistory>();

            // Without the IEdmHistory5 interface, nothing is fetched and an empty list is
            // returned.
            if (history5 != null)
            {
                EdmHistoryItem2[] historyItems2 = null;
                // The file is added before the sorted query, which reads history for the files
                // added to this utility.
                history.AddFile(file.Model.Id);

                history5.GetSortedHistory2(ref historyItems2, -1);

                foreach (EdmHistoryItem2 historyEntry in historyItems2)
                {
                    fileHistories.Add(BuildModel(historyEntry, history5));
                }
            }

            return fileHistories;
        }

        private static FileHistory BuildModel(EdmHistoryItem2 entry, IEdmHistory5 history5)
        {
            FileHistory fileHistory = new FileHistory();

            fileHistory.User = entry.mbsUserName;
            fileHistory.Comment = entry.mbsComment;
            fileHistory.Version = entry.mlVersion;
            fileHistory.Details = entry.mbsDetails;
            // The "o" round-trip format after converting to UTC gives an unambiguous ISO 8601
            // timestamp string.
            fileHistory.Date = entry.moDate.ToUniversalTime().ToString("o");
            fileHistory.HistoryType = (int)entry.meType;
            // The event text is requested in the language set by
            // LocalizationManager.PDMLanguageCode.
            if(history5 != null)
                fileHistory.Event = history5.GetEventDescription2(ref entry, LocalizationManager.PDMLanguageCode);

            return fileHistory;
        }
    }
}
