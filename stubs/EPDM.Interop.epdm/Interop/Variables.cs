// Stand-in for the vault client API: variables and their values.
using System.Runtime.InteropServices;

namespace EPDM.Interop.epdm
{
    [ComImport, Guid("7642CC2E-DDBC-4277-93AC-C542EEC6501E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmEnumeratorVariable9
    {
        void GetVar(string bsVarName, string bsCfgName, out object poRetValue);
        void CloseFile(bool bFlush);
    }

    [ComImport, Guid("17288E84-9BDA-467F-8594-5EE59BF0E7DF"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmEnumeratorVariable10 : IEdmEnumeratorVariable9
    {
        void GetVar2(string bsVarName, string bsCfgName, int lFolderID, out object poRetValue);
        void GetVarAsText(string bsVarName, string bsCfgName, int lFolderID, out object poRetValue);
        void GetVersionVars(int lVersion, int lFolderID, out object[] ppoRetVars, out string[] ppoRetConfs, ref EdmGetVarData poRetDat);
    }

    [ComImport, Guid("E1CECAA3-8C2A-4510-94EE-BAFCDE5E7EE9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmVariable5
    {
        int Flags { get; }
        int ID { get; }
        string Name { get; }
        EdmObjectType ObjectType { get; }
        EdmVariableType VariableType { get; }
        IEdmVault5 Vault { get; }
    }

    [ComImport, Guid("87453497-B1A7-4E78-9151-4FA6E5FFC40E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmVariableMgr7
    {
        IEdmVariable5 GetVariable(ref object poIDorName);
    }
}
