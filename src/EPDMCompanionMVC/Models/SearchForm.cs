/*
 * Form model for a vault search. SearchFor is Required, so model validation fails when it is
 * missing or empty.
 */
namespace EPDMCompanionMVC.Models
{
    using System.ComponentModel.DataAnnotations;

    public class SearchForm
    {
        public string Vault { get; set; }

        [Required]
        public string SearchFor { get; set;}
    }
}
