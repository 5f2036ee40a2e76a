/*
 * An MVC action result that serializes Data with JavaScriptSerializer and writes it to the
 * response. The static Json factories and both constructors set the data and the GET policy.
 * ContentType and ContentEncoding can be set afterwards and are applied only when the result
 * executes. ExecuteResult then rejects GET under DenyGet, sets the headers and writes the body.
 */
using System;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;

namespace EPDMCompanionMVC.Helpers
{

    public class CustomJsonResult : ActionResult
    {
        public static CustomJsonResult Json(object data)
        {
            return new CustomJsonResult(data);
        }

        public static CustomJsonResult Json(object data, JsonRequestBehavior jsonRequestBehavior)
        {
            return new CustomJsonResult(data, jsonRequestBehavior);
        }

        public CustomJsonResult(object data)
        {
            Data = data;
            // Both constructors leave encoding and type null, so ExecuteResult keeps the
            // response's own encoding and falls back to application/json.
            JsonRequestBehavior = JsonRequestBehavior.DenyGet;
            ContentEncoding = null;
            ContentType = null;
        }

        public CustomJsonResult(object data, JsonRequestBehavior jsonRequestBehavior)
        {
            Data = data;
            JsonRequestBehavior = jsonRequestBehavior;
            ContentEncoding = null;
            ContentType = null;
        }

        public Encoding ContentEncoding
        {
            get;
            set;
        }

        public string ContentType
        {
            get;
            set;
        }

        public object Data
        {
            get;
            set;
        }

        public JsonRequestBehavior JsonRequestBehavior
        {
            get;
            set;
        }

        public override void ExecuteResult(ControllerContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            // Under DenyGet, a GET request (matched case-insensitively) throws before any header
            // or body is written; AllowGet skips this check.
            if (JsonRequestBehavior == JsonRequestBehavior.DenyGet && String.Equals(context.HttpContext.Request.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("JsonRequest_GetNotAllowed");
            }

            HttpResponseBase response = context.HttpContext.Response;

            if (!String.IsNullOrEmpty(ContentType))
            {
                response.ContentType = ContentType;
            }
            else
            {
                response.ContentType = "application/json";
            }
            if (ContentEncoding != null)
            {
                response.ContentEncoding = ContentEncoding;
            }
            // A null Data leaves the body empty, but the content type has already been set.
            if (Data != null)
            {
                var serializer = new JavaScriptSerializer();
                // Raising MaxJsonLength to Int32.MaxValue lifts the serializer's default length
                // limit, so large payloads are written instead of throwing.
                serializer.MaxJsonLength = Int32.MaxValue;
                response.Write(serializer.Serialize(Data));
            }
        }
    }
}
