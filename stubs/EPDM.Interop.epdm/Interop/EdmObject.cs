// Stand-in for the vault client API: the EdmObject namespace, which the product code imports but
// takes no type from.
namespace EPDM.Interop.EdmObject
{
    public static class EdmObjectNamespace
    {
    }
}
