/*
 * Holds a workflow state's name and ID, plus the ID of its workflow read through IEdmState6; the
 * parameterless form starts with an empty name.
 */
using EPDM.Interop.epdm;

namespace EPDMCompanionMVC.Models
{
    public class FileState
    {
        public FileState()
        {
            Name = "";
        }

        public FileState(IEdmState5 state)
        {
            Name = state.Name;
            ID = state.ID;
            IEdmState6 state6 = state as IEdmState6;
            WorkflowID = state6.WorkflowID;
        }

        public string Name { get; set; }
        public int ID { get; set; }
        public int WorkflowID { get; private set; }
    }
}
