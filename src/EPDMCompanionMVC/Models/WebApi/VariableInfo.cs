/*
 * A named variable value with its type and flags, starting at id -1 and type VarTypeNone.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public class VariableInfo
    {
        /// <summary>
        /// The numbered types tell how VarValue should be read.
        /// </summary>
        public enum VariableType
        {
            VarTypeNone = 0,		///< not defined
            VarTypeText = 1,		///< text
            VarTypeInt = 2,		///< int
            VarTypeFloat = 3,		///< float
            VarTypeBool = 4,		///< bool
            VarTypeDate = 5		///< date
        };
        public VariableInfo()
        {
            VarId = -1;
            VarName = string.Empty;
            VarValue = string.Empty;
            VarType = VariableType.VarTypeNone;
            Mandatory = false;
            VersionFree = false;
        }

        public int VarId { get; set; }

        public string VarName { get; set; }

        /// <summary>
        /// The value is always stored as text whatever VarType says.
        /// </summary>
        public string VarValue { get; set; }

        public VariableType VarType { get; set; }

        public bool Mandatory { get; set; }

        public bool VersionFree { get; set; }
    }
}
