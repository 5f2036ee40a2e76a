namespace EPDMCompanionMVC.Models
{
    /// <summary>
    /// Common part of the service request models: the client's row id, echoed back, and the
    /// outcome the service fills in. Error stays null when there is no error.
    /// </summary>
    public class ServiceParam
    {
        public string ID { get; set; }

        public string Error { get; set; }

        public bool Succeeded { get; set; }

        /// <summary>
        /// Name of the user holding the lock, for check-out and state change results.
        /// </summary>
        public string LockedBy { get; set; }

        /// <summary>
        /// Set when a state change was refused because its password was wrong.
        /// </summary>
        public bool AuthenticationError { get; set; }
    }
}
