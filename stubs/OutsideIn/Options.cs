// Stand-in for the document converter library's option values (only those the product sets).
namespace OutsideIn.Options
{
    public class Options
    {
        public enum FontReferenceMethodValue
        {
            FI_FONTREFERENCE_FONTFACE
        }

        public enum WebViewStructureValue
        {
            FI_WVS_MULTIFILE
        }
    }
}
