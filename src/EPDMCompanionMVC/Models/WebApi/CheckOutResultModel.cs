/*
 * Reports whether checking out one file id succeeded, with any warnings collected as
 * BaseWarningModel subclasses.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    using System.Collections.Generic;

    public class CheckOutResultModel
    {
        public int FileId { get; set; }

        public bool IsSuccess { get; set; }

        public List<BaseWarningModel> Warning { get; set; }
    }
}
