/*
 * A serializable path paired with a type string; the nested ItemTypes constants give the codes "f"
 * for a file and "d" for a folder.
 */
namespace EPDMCompanionMVC.Models
{
    using System;

    [Serializable]
    public class ModelParameter
    {
        #region Enumerations

        public sealed class ItemTypes
        {
            public const string FILE = "f";

            public const string FOLDER = "d";
        }

        #endregion Enumerations

        #region Properties

        public string Path { get; set; }

        public string Type { get; set; }

        #endregion Properties
    }
}
