/// <summary>
/// Holds only constants; the private constructor prevents instances.
/// </summary>
internal class Web2Version
{
    public const string SwCompany = "Tellenix Systèmes SolidWorks Corporation";
    public const string SWCopyright = "Copyright © 1995-2026 Tellenix Systemes.";
    public const string ProdName = "SOLIDWORKS PDM";
    public const string ProdAppVersion = "34.2.1";
    public const string ProdFileVersion = "34.2.1.0002";

    private Web2Version()
    {
    }
}
