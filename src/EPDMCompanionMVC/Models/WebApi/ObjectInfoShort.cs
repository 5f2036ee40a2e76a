/*
 * A short operation result for one vault object: id, type, name, success state and an optional
 * warning. Each constructor passes defaults to the next, ending in the five-argument one.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public class ObjectInfoShort
    {
        public enum StatusOperation
        {
            Success = 0,
            Failure = 1
        }

        /// <summary>
        /// The parameterless form yields id -1, type File, Failure and an empty name.
        /// </summary>
        public ObjectInfoShort()
            : this(-1, ObjectType.File, false, string.Empty)
        {
        }

        /// <summary>
        /// Supplying an id and type assumes success; the name defaults to empty and the warning to
        /// null.
        /// </summary>
        public ObjectInfoShort(int id, ObjectType type)
            : this(id, type, true)
        {
        }

        public ObjectInfoShort(int id, ObjectType type, bool status)
            : this(id, type, status, string.Empty)
        {
        }

        public ObjectInfoShort(int id, ObjectType type, bool status, string name)
            : this(id, type, status, name, null)
        {
        }

        public ObjectInfoShort(int id, ObjectType type, bool status, string name, BaseWarningModel warning)
        {
            Id = id;
            Type = type;
            // The bool maps to the enum: true gives Success, false gives Failure.
            Status = status ? StatusOperation.Success : StatusOperation.Failure;
            Name = name;
            Warning = warning;
        }

        public int Id { get; set; }

        public string Name { get; set; }

        public ObjectType Type { get; set; }

        public StatusOperation Status { get; set; }

        public BaseWarningModel Warning { get; set; }
    }
}
