/*
 * Sends an already serialized JSON string unchanged as the response body, typed as UTF-8 JSON.
 */
using System.Web;
using System.Web.Mvc;

namespace EPDMCompanionMVC.Helpers
{
  public class JsonStringResult : ContentResult
  {
    public JsonStringResult(string json)
    {
        this.Content = json;
        this.ContentType = "application/json; charset=utf-8";
    }
  }
}
