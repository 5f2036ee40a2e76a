/*
 * Checks the data card page, its layout info, its values and saving them over HTTP, plus the error
 * filter and size validation in process. Saving a card needs a checked-out file, except for
 * version-free values. Tests check out with Client.CheckOut, post JSON through Save, and read back
 * through Value. A successful save of a checked-out file checks it in, raising its version and
 * clearing the lock. The small private classes fake an HTTP context and a card variable, so
 * EpdmHandleErrorAttribute and DataCardControl can run without a server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using EPDM.Interop.epdm;
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>J27-J30: the data card page, its layout, its values and saving them, on the sample vault's .txt card.</summary>
    [Collection("server")]
    public class DataCardTests
    {
        private readonly ServerFixture _server;

        public DataCardTests(ServerFixture server)
        {
            _server = server;
        }

        // Dates stay text, as answered.
        private static JObject Json(string body)
        {
            // DateParseHandling.None keeps date strings exactly as the server wrote them for text
            // comparison.
            return JsonConvert.DeserializeObject<JObject>(body, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }

        // The values as the client posts them: variable id -> text, as a list of Key/Value pairs.
        private static Client.Response Save(Client client, string path, params object[] idsAndValues)
        {
            var values = new JArray();
            for (int i = 0; i < idsAndValues.Length; i += 2)
            {
                // Ids and values alternate: (200, "Edited card", 202, "42") gives [{Key: 200,
                // Value: "Edited card"}, {Key: 202, Value: "42"}]. The casts throw if an id is not
                // an int or a value not a string.
                values.Add(new JObject { { "Key", (int)idsAndValues[i] }, { "Value", (string)idsAndValues[i + 1] } });
            }
            // One entry for the "@" configuration, the only one DataCardInfo lists for these .txt
            // cards.
            var body = new JArray(new JObject { { "path", path }, { "configName", "@" }, { "values", values } });
            return client.PostJson("/DataCardValues/DemoVault/" + path, body.ToString());
        }

        private static string Value(Client client, string path, int variableId)
        {
            var values = Json(client.Get("/DataCardValues/DemoVault/" + path + "?configName=@").Body);
            // Single throws if the variable is missing or appears twice, so this also checks the
            // list has one entry per variable.
            return (string)values["valueList"].Single(v => (int)v["variableId"] == variableId)["displayValue"];
        }

        // The controls of the card as the user sees them: control id -> its JSON.
        private static Dictionary<int, JToken> Controls(Client client, string path)
        {
            // ToDictionary throws on a repeated control ID.
            return Json(client.Get("/DataCardInfo/DemoVault/" + path).Body)["controls"].ToDictionary(c => (int)c["ID"]);
        }

        [Fact]
        public void DataCardPageShowsTheFileOrTheErrorView()
        {
            var client = _server.LoggedIn();
            var page = client.Get("/DataCard/DemoVault/Projects/Workflow/plan.txt");
            Assert.Equal(200, (int)page.Status);
            Assert.Contains("<h1>plan.txt</h1>", page.Body);
            Assert.Contains("Work in Progress", page.Body);

            // A file not in the vault: the error filter renders the Error view.
            var missing = client.Get("/DataCard/DemoVault/Documents/nothing.txt");
            // The missing file surfaces as a 500 with the rendered Error view, not a JSON error.
            Assert.Equal(500, (int)missing.Status);
            Assert.Contains("<title>Error</title>", missing.Body);
            Assert.Contains("An error has occurred and was logged.", missing.Body);
        }

        // A request with an empty session, a signed-in user and custom errors off, for the error filter.
        private class Session : HttpSessionStateBase
        {
            /// <summary>
            /// Every session key reads null and writes are dropped.
            /// </summary>
            public override object this[string name] { get { return null; } set { } }
            public override string SessionID { get { return "session"; } }
        }

        private class Context : HttpContextBase
        {
            private readonly Session _session = new Session();
            public override HttpSessionStateBase Session { get { return _session; } }
            /// <summary>
            /// Signed in as admin with no roles.
            /// </summary>
            public override IPrincipal User { get { return new GenericPrincipal(new GenericIdentity("admin"), new string[0]); } set { } }
            public override bool IsCustomErrorEnabled { get { return false; } }
        }

        private class FailingController : Controller
        {
        }

        [Fact]
        public void ErrorFilterHandlesAnErrorWithoutTargetSite()
        {
            // An exception that was never thrown has no TargetSite, as after some dynamic code.
            var error = new InvalidOperationException("no target site");
            // Calls the filter directly, with no request pipeline around it.
            new EpdmHandleErrorAttribute().OnException(new ExceptionContext(new ControllerContext(new Context(), new RouteData(), new FailingController()), error));
            // The filter stores the user message in the exception's Data under its own key.
            Assert.Equal("An error has occurred and was logged. Please try again.", error.Data[EpdmHandleErrorAttribute.ERROR_MESSAGE_KEY]);
        }

        [Fact]
        public void DataCardInfoAnswersTheLayoutOrThatThereIsNoCard()
        {
            var client = _server.LoggedIn();
            var info = Json(client.Get("/DataCardInfo/DemoVault/Projects/Workflow/plan.txt").Body);
            Assert.Equal(1, (int)info["webView"]);
            Assert.Equal(new[] { "@" }, info["configurations"].Select(c => (string)c).ToArray());
            Assert.True((bool)info["editable"]);
            Assert.NotNull(info["rights"]["editVersionFreeVariable"]);
            var controls = info["controls"];
            // Sorted first because the controls' order is not asserted, only which variables are
            // present.
            Assert.Equal(new[] { 200, 201, 202, 203, 204, 205, 206, 207, 208 }, controls.Select(c => (int)c["VariableID"]).OrderBy(i => i).ToArray());
            var material = controls.Single(c => (int)c["VariableID"] == 205);
            Assert.Equal("combobox", (string)material["Type"]);
            Assert.Contains("Brass", material["Options"].Select(o => (string)o));
            Assert.Equal("date", (string)controls.Single(c => (int)c["VariableID"] == 204)["Type"]);
            // The numeric field's upper bound is in the control's Attribs.
            Assert.Equal(1000, (int)controls.Single(c => (int)c["VariableID"] == 202)["Attribs"]["max"]);

            var none = client.Get("/DataCardInfo/DemoVault/Documents/logo.png").Body;
            // A .png has no card, so an error text is answered in place of a layout.
            Assert.Equal("Data card for this file extension doesn't exist", (string)Json(none)["error"]);
        }

        [Fact]
        public void DataCardValuesAnswerTheConfigurationsValues()
        {
            var values = Json(_server.LoggedIn().Get("/DataCardValues/DemoVault/Projects/Workflow/plan.txt?configName=@").Body);
            Assert.Equal("@", (string)values["configName"]);
            var list = values["valueList"];
            Assert.Equal("WF-001", (string)list.Single(v => (int)v["variableId"] == 201)["value"]);
            // Numbers come back as text.
            Assert.Equal("3", (string)list.Single(v => (int)v["variableId"] == 202)["value"]);
            Assert.Equal("2024-05-31T00:00:00", (string)list.Single(v => (int)v["variableId"] == 204)["date"]);
        }

        [Fact]
        public void SavingACheckedOutFilesCardStoresTheValuesAndChecksItIn()
        {
            var client = _server.LoggedIn();
            // Saving non-version-free values needs the file checked out first.
            Assert.True((bool)client.CheckOut("Projects/Workflow/card.txt")["Succeeded"]);
            // Text that is no boolean is not stored as false.
            var saved = Json(Save(client, "Projects/Workflow/card.txt", 200, "Edited card", 202, "42", 204, "2024-07-01", 205, "Steel", 206, "maybe").Body);
            Assert.True((bool)saved["success"]);
            // The check-in that follows the save makes version 2 and clears the lock, so LockedBy
            // is "".
            Assert.Equal(2, (int)saved["model"]["Version"]);
            Assert.False((bool)saved["model"]["Locked"]);
            Assert.Equal("", (string)saved["model"]["LockedBy"]);
            Assert.Equal("Edited card", Value(client, "Projects/Workflow/card.txt", 200));
            Assert.Equal("42", Value(client, "Projects/Workflow/card.txt", 202));
            Assert.Equal("2024-07-01", Value(client, "Projects/Workflow/card.txt", 204));
            // Variable 206 was posted "maybe" and reads back empty.
            Assert.Equal("", Value(client, "Projects/Workflow/card.txt", 206));
        }

        [Fact]
        public void AUniqueValueIsSavedWithoutAConfigurationName()
        {
            var client = _server.LoggedIn();
            Assert.True((bool)client.CheckOut("Projects/Workflow/batch-c.txt")["Succeeded"]);
            var values = new JArray(new JObject { { "Key", 208 }, { "Value", "Sales" } });
            // No configName is sent; the save still succeeds for variable 208.
            var body = new JArray(new JObject { { "path", "Projects/Workflow/batch-c.txt" }, { "values", values } });
            Assert.True((bool)Json(client.PostJson("/DataCardValues/DemoVault/Projects/Workflow/batch-c.txt", body.ToString()).Body)["success"]);
            Assert.Equal("Sales", Value(client, "Projects/Workflow/batch-c.txt", 208));
        }

        [Fact]
        public void SavingAnswersTheValidationMessages()
        {
            var client = _server.LoggedIn();
            Assert.True((bool)client.CheckOut("Projects/Workflow/checks.txt")["Succeeded"]);
            var result = Json(Save(client, "Projects/Workflow/checks.txt", 200, "", 202, "1000", 203, "heavy", 204, "someday").Body);
            Assert.False((bool)result["success"]);
            // Errors are grouped per configuration, then keyed here by variable id.
            var messages = result["errors"].Single(e => (string)e["configName"] == "@")["messages"].ToDictionary(m => (int)m["id"], m => (string)m["message"]);
            Assert.Equal("A value is required.", messages[200]);
            Assert.Equal("The number must be between 0 and 1000.", messages[202]);
            Assert.Equal("The value is not a number.", messages[203]);
            Assert.Equal("The value is not a valid date.", messages[204]);
            // A second failing save with only 202.
            var notInteger = Json(Save(client, "Projects/Workflow/checks.txt", 202, "2.5").Body);
            Assert.Equal("The value is not a whole number.", (string)notInteger["errors"][0]["messages"][0]["message"]);
            // The failed saves left the stored value unchanged.
            Assert.Equal("Card checks", Value(client, "Projects/Workflow/checks.txt", 200));
            // Undoes the checkout so the file stays checked in for other tests on the shared
            // vault.
            Assert.True((bool)client.CheckOut("Projects/Workflow/checks.txt", "UndoCheckOut")["Succeeded"]);
        }

        [Fact]
        public void WithoutACheckOutOnlyVersionFreeValuesAreSaved()
        {
            var client = _server.LoggedIn();
            // Mixes version-free 207 with 201, which is not version-free.
            var result = Json(Save(client, "Projects/Workflow/plan.txt", 207, "Gemini", 201, "WF-999").Body);
            Assert.False((bool)result["success"]);
            // The whole save is refused, so neither value is stored, as the next two lines
            // confirm.
            Assert.Equal(new[] { "The file must be checked out." }, result["messages"].Select(m => (string)m).ToArray());
            Assert.Equal("WF-001", Value(client, "Projects/Workflow/plan.txt", 201));
            Assert.Equal("Apollo", Value(client, "Projects/Workflow/plan.txt", 207));

            // With only the version-free variable the save succeeds without a checkout, and the
            // version stays 1.
            var saved = Json(Save(client, "Projects/Workflow/plan.txt", 207, "Gemini").Body);
            Assert.True((bool)saved["success"]);
            Assert.Equal(1, (int)saved["model"]["Version"]);
            Assert.Equal("Gemini", Value(client, "Projects/Workflow/plan.txt", 207));
            // Puts the sample value back, since other tests read this file.
            Assert.True((bool)Json(Save(client, "Projects/Workflow/plan.txt", 207, "Apollo").Body)["success"]);
        }

        // A card variable and its edit control, with the control's bounds.
        private class CardVariable : IEdmVariable5, IEdmCardControl6
        {
            public EdmVariableType Type;
            /// <summary>
            /// Boxed bounds returned from GetValidation; null means no bound on that side.
            /// </summary>
            public object Min, Max;
            public int Flags { get { return 0; } }
            public int ID { get { return 1; } }
            public string Name { get { return "Field"; } }
            public EdmObjectType ObjectType { get { return EdmObjectType.EdmObject_Variable; } }
            public EdmVariableType VariableType { get { return Type; } }
            public IEdmVault5 Vault { get { return null; } }
            public EdmCardControlType ControlType { get { return EdmCardControlType.EdmCtrl_Edit; } }
            public bool IsReadOnly { get { return false; } }
            public bool UpdatesAllConfigurations { get { return false; } }
            public int VariableID { get { return 1; } }
            /// <summary>
            /// Hands out the bounds and the type the test sets.
            /// </summary>
            public EdmVariableType GetValidation(out object poMin, out object poMax) { poMin = Min; poMax = Max; return Type; }
        }

        [Fact]
        public void SizeValidationTakesTheBoundsAsInclusive()
        {
            Func<EdmVariableType, string, object, object, bool> valid = (type, value, min, max) =>
            {
                var card = new CardVariable { Type = type, Min = min, Max = max };
                string message;
                // An empty DataCardConf is enough here; the same object serves as both variable
                // and control.
                return new DataCardControl(new DataCardConf(""), card, card, value).ValidateSize(out message);
            };
            EdmVariableType number = EdmVariableType.EdmVarType_Int, real = EdmVariableType.EdmVarType_Float, text = EdmVariableType.EdmVarType_Text;
            // Bounds are inclusive: with 5..10, "5" and "10" pass and "11" fails; floats likewise,
            // with 0.1..7.5.
            Assert.True(valid(number, "7", null, null));
            Assert.True(valid(number, "5", 5, null));
            Assert.False(valid(number, "4", 5, null));
            Assert.True(valid(number, "10", null, 10));
            Assert.False(valid(number, "11", null, 10));
            Assert.True(valid(number, "5", 5, 10));
            Assert.True(valid(number, "10", 5, 10));
            Assert.False(valid(number, "11", 5, 10));
            Assert.True(valid(real, "0.1", 0.1f, 7.5f));
            Assert.True(valid(real, "7.5", 0.1f, 7.5f));
            Assert.False(valid(real, "8", 0.1f, 7.5f));
            // For text the bounds apply to the length: "abc" has 3 characters, so it passes a
            // minimum of 3 and a maximum of 3, while "ab" and "abcd" fail.
            Assert.True(valid(text, "abc", 3, null));
            Assert.False(valid(text, "ab", 3, null));
            Assert.True(valid(text, "abc", null, 3));
            Assert.False(valid(text, "abcd", null, 3));
            Assert.True(valid(text, "abc", 3, 3));
        }

        [Fact]
        public void ATabNamedAfterGroupsShowsEachUserThePagesOfHisGroups()
        {
            // Tab 409 has the pages Engineers and Admins; Project (410) is on the Admins page.
            var admin = Controls(_server.LoggedIn(), "Projects/Workflow/plan.txt");
            var engineer = Controls(_server.LoggedIn("jdoe", "secret"), "Projects/Workflow/plan.txt");
            var viewer = Controls(_server.LoggedIn("viewer", "viewer"), "Projects/Workflow/plan.txt");
            // The tab's name lists its pages separated by "\n". The admin gets both, and control
            // 410 sits on page index 1, Admins.
            Assert.Equal("Engineers\nAdmins", (string)admin[409]["Name"]);
            Assert.Equal(1, (int)admin[410]["PageIndex"]);
            // The second user and the viewer both see only the Engineers page, so 410 is missing.
            Assert.Equal("Engineers", (string)engineer[409]["Name"]);
            Assert.False(engineer.ContainsKey(410));
            Assert.Equal("Engineers", (string)viewer[409]["Name"]);
            // Control 410 is the only difference between the admin's and the second user's cards.
            Assert.Equal(admin.Count - 1, engineer.Count);
        }
    }
}
