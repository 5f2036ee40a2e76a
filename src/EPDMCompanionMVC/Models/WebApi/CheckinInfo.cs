/*
 * Pairs a document id with the kind of check-in to perform on it.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public class CheckinInfo
    {
        public int DocumentId { get; set; }

        public CheckinType CheckinType { get; set; }
    }
}
