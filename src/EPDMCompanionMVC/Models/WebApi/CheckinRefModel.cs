/*
 * Groups one file and its referenced files under a changeset id for a check-in.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    using System.Collections.Generic;

    public class CheckinRefModel
    {
        public int ChangesetId { get; set; }

        public FileRefModel File { get; set; }

        public List<FileRefModel> References { get; set; }

        public CheckinRefModel()
        {
            ChangesetId = 0;
            File = new FileRefModel();
            References = new List<FileRefModel>();
        }

        /// <summary>
        /// Unlike the parameterless constructor, this one leaves File and References null, so
        /// callers must assign both before use.
        /// </summary>
        public CheckinRefModel(int changesetId)
        {
            ChangesetId = changesetId;
        }
    }
}
