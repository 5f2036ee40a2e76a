/*
 * Names a configuration by id and name; -1 and an empty name mean none chosen.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public class Config
    {
        public Config()
        {
            ConfigurationId = -1;
            ConfigurationName = string.Empty;
        }

        public string ConfigurationName { get; set; }

        public int ConfigurationId { get; set; }
    }
}
