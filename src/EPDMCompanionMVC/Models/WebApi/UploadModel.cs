/*
 * A changeset id with files to upload; References is null until assigned.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    using System.Collections.Generic;

    public class UploadModel
    {
        public int ChangesetId { get; set; }

        public List<FileInfo> References { get; set; }
    }
}
