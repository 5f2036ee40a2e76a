// Stand-in for the vault client API: workflows, states and transitions.
using System.Runtime.InteropServices;

namespace EPDM.Interop.epdm
{
    [ComImport, Guid("2BC4AF0C-EF3C-4924-AC59-42F1D39DFD43"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmWorkflow5
    {
        IEdmState5 GetState(object oNameOrID);
    }

    [ComImport, Guid("4334A0BE-D391-4338-B8A6-B6717D567AE0"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmWorkflow6 : IEdmObject5
    {
    }

    [ComImport, Guid("C42E479F-8B04-4027-B812-973BAFB91858"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmWorkflowMgr6
    {
        IEdmPos5 GetFirstWorkflowPosition();
        IEdmWorkflow6 GetNextWorkflow(IEdmPos5 poPos);
    }

    [ComImport, Guid("9936AE4C-34A2-497E-899F-C1F023D882E4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmState5 : IEdmObject5
    {
        string IconName { get; }
        IEdmPos5 GetFirstTransitionPosition(bool bIncludeRevoke);
        object GetNextTransition(IEdmPos5 poPos);
    }

    [ComImport, Guid("ED82EC20-5A71-4BDF-95DA-7A397B356C91"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmState6 : IEdmState5
    {
        int WorkflowID { get; }
    }

    [ComImport, Guid("B980753D-0A6F-49AF-A7DD-788A887247E4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmTransition10 : IEdmObject5
    {
        IEdmState5 FromState { get; }
        IEdmState5 ToState { get; }
        bool Authentication { get; }
        EdmTransitionType TransitionType { get; }
        bool CheckPermission();
        bool CheckProjectPermission(int lProjectID);
        void GetParallelTransitionInfo(int lDocID, int lProjID, out int plRequired, out int plDone, out bool pbIsRevoke);
        void Refresh();
    }
}
