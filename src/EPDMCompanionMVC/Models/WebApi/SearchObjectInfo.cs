/*
 * A search hit that adds a configuration name, empty by default.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public class SearchObjectInfo : ObjectInfo
    {
        public SearchObjectInfo()
        {
            ConfigName = string.Empty;
        }

        public string ConfigName { get; set; }
    }
}
