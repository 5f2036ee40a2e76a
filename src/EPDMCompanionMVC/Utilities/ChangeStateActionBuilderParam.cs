/*
 * Holds settable path, index, selection count, disabled text and item type values, with constant
 * codes for file and folder items.
 */
using System;

namespace EPDMCompanionMVC.Utilities
{
    public class ChangeStateActionBuilderParam
    {
        public string Path { get; set; }
        public int Index { get; set; }
        public int SelectCount { get; set; }
        public String Disabled { get; set; }
        public string Type { get; set; }

        /// <summary>
        /// Constants are read through the type name, so no instance is needed.
        /// </summary>
        public sealed class ItemTypes
        {
            public const string FILE = "f";
            public const string FOLDER = "d";
        }
    }
}
