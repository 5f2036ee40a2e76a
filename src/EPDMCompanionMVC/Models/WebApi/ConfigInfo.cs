/*
 * A configuration plus its variables, starting at id -1, an empty name and an empty list.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    using System.Collections.Generic;

    public class ConfigInfo
    {
        public ConfigInfo()
        {
            Models = new List<VariableInfo>();
            ConfigurationId = -1;
            ConfigurationName = string.Empty;
        }

        public string ConfigurationName { get; set; }

        public int ConfigurationId { get; set; }

        /// <summary>
        /// Models is a public field, not a property like the other members.
        /// </summary>
        public List<VariableInfo> Models;
    }
}
