using System.Web;

namespace EPDMCompanionMVC.Models.WebApi
{
    /// <summary>
    /// Info data for the search process
    /// </summary>
    /// <remarks>Usable for the query with variables only</remarks>
    public class SearchVariable
    {
        /// <summary>
        /// Name of the variable
        /// </summary>
        public string VariableName { get; set; }

        /// <summary>
        /// Search text
        /// </summary>
        public string SearchValue { get; set; }
    }
}
