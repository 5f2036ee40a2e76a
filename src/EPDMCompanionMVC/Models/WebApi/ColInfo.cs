namespace EPDMCompanionMVC.Models.WebApi
{
    /// <summary>
    /// Describes one list column; every number defaults to 0.
    /// </summary>
    public class ColInfo
    {
        // Basically that is c option of IEdmDynamicListControl6 interface
        // Instead of pass index of column in control, we pass column info.
        public ColInfo()
        {
            Number = 0;
            VarID = 0;
            Name = string.Empty;
            Flags = 0;
            DefWidth = 0;
            ColType = ColType.StandardOrDefault;
            VarType = 0;
        }

        public int Number { get; set; }

        public int VarID { get; set; }

        public string Name { get; set; }

        public int Flags { get; set; }

        public int DefWidth { get; set; }

        public ColType ColType { get; set; }

        public int VarType { get; set; }
    }
}
