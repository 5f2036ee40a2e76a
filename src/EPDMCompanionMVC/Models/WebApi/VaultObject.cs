/*
 * Identifies a vault object by id and type, starting at -1 and File.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public class VaultObject
    {
        public VaultObject()
        {
            Id = -1;
            Type = ObjectType.File;
        }

        public int Id { get; set; }

        public ObjectType Type { get; set; }
    }
}
