/*
 * Bundles a named search: variable filters, start path, and object, path, version and operand
 * criteria.
 */
using System.Collections.Generic;
using System.Web;

namespace EPDMCompanionMVC.Models.WebApi
{
    public class SearchVariablesModel
    {
        /// <summary>
        /// Starts empty; each entry pairs a variable name with a search value.
        /// </summary>
        public List<SearchVariable> Variables { get; set; } = new List<SearchVariable>();

        public string Name { get; set; }
        public SearchObjectTypeCriteria ObjectTypeCriteria { get; set; }
        public string StartPath { get; set; }
        public SearchPathCriteria PathCriteria { get; set; }
        public SearchVersionCriteria VersionCriteria { get; set; }
        public SearchOperand SearchOperand { get; set; }
    }
}
