/*
 * Holds just one item path for a download request.
 */
namespace EPDMCompanionMVC.Models
{
    public class FilesToDowload
    {
        public string ItemPath { get; set; }
    }
}
