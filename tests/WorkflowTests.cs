using System.Collections.Generic;
using System.Linq;
using EPDMCompanionMVC.Helpers;
using EPDMCompanionMVC.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>J10 transitions and J15 change of state, on the sample vault's Workflow folder (Release workflow).</summary>
    [Collection("server")]
    public class WorkflowTests
    {
        private readonly ServerFixture _server;

        public WorkflowTests(ServerFixture server)
        {
            _server = server;
        }

        private static JArray Transitions(Client client, string json)
        {
            var response = client.PostJson("/transitions/DemoVault", json);
            Assert.Equal(200, (int)response.Status);
            return JArray.Parse(response.Body);
        }

        private static JToken Model(JArray models, string name)
        {
            return models.First(m => (string)m["Name"] == name);
        }

        private static JToken Transition(JToken model, string name)
        {
            return model["AvailableTransitions"].SingleOrDefault(t => (string)t["Name"] == name);
        }

        private static JObject ChangeState(Client client, string name, int transitionId, string password = null, string comment = null)
        {
            return ChangeState(client, Item(name, transitionId, password, comment));
        }

        private static JObject ChangeState(Client client, params JObject[] items)
        {
            return client.Json("ChangeState", new JArray(items));
        }

        private static JObject Item(string name, int transitionId, string password = null, string comment = null)
        {
            return new JObject
            {
                { "ItemPath", "Projects/Workflow/" + name }, { "ItemName", name }, { "NewStateID", transitionId },
                { "Password", password }, { "Comment", comment }
            };
        }

        private static string LastComment(Client client, string name)
        {
            var history = JArray.Parse(client.Post("/FileList/History", new Dictionary<string, string> { { "Path", "Projects/Workflow/" + name } }).Body);
            return (string)history.First(h => ((string)h["Details"] ?? "").Contains("->"))["Comment"];
        }

        [Fact]
        public void TransitionsListAFileAndTheFilesOfAFolder()
        {
            var models = Transitions(_server.LoggedIn(), "[{\"Path\":\"Projects/Workflow/plan.txt\",\"Type\":\"f\"},{\"Path\":\"Projects/Workflow\",\"Type\":\"d\"}]");
            Assert.Equal(2, models.Count(m => (string)m["Name"] == "plan.txt"));
            Assert.Contains(models, m => (string)m["Name"] == "review.txt");
            var submit = Transition(Model(models, "plan.txt"), "Submit");
            Assert.Equal(311, (int)submit["ID"]);
            Assert.True((bool)submit["Allowed"]);
            Assert.False((bool)submit["CommentRequired"]);
            Assert.Equal("Pending Approval", (string)submit["To"]["Name"]);
            var review = Model(models, "review.txt");
            Assert.True((bool)Transition(review, "Approve")["AuthRequired"]);
            Assert.True((bool)Transition(review, "Reject")["CommentRequired"]);
        }

        [Fact]
        public void ChangeStateMovesTheFileAndAsksThePasswordWhereNeeded()
        {
            var client = _server.LoggedIn();
            var submitted = ChangeState(client, "submit.txt", 311);
            Assert.Equal(1, (int)submitted["succeeded"]);
            var file = "[{\"Path\":\"Projects/Workflow/submit.txt\",\"Type\":\"f\"}]";
            Assert.Equal("Pending Approval", (string)Transitions(client, file)[0]["State"]["Name"]);

            var wrong = client.First("ChangeState", new[] { Item("submit.txt", 312, "wrong", "Fine") });
            Assert.True((bool)wrong["AuthenticationError"]);
            Assert.False((bool)wrong["Succeeded"]);
            var approved = ChangeState(client, "submit.txt", 312, "admin", "Fine");
            Assert.Equal(1, (int)approved["succeeded"]);
            var model = Transitions(client, file)[0];
            Assert.Equal("Released", (string)model["State"]["Name"]);
            Assert.NotNull(Transition(model, "Revise"));

            var listing = JObject.Parse(client.Post("/FileList", new Dictionary<string, string> { { "Path", "Projects/Workflow" } }).Body);
            Assert.Equal("Released", (string)listing["Pages"][0]["Models"].Single(m => (string)m["Name"] == "submit.txt")["State"]["Name"]);
            var history = JArray.Parse(client.Post("/FileList/History", new Dictionary<string, string> { { "Path", "Projects/Workflow/submit.txt" } }).Body);
            Assert.Contains(history, h => (string)h["Details"] == "Approve (Pending Approval -> Released)" && (string)h["Comment"] == "Fine");
            Assert.Contains(history, h => (string)h["Details"] == "Submit (Work in Progress -> Pending Approval)");
            Assert.Contains(history, h => (int)h["HistoryType"] == 4 && (string)h["Details"] == "A");
        }

        [Fact]
        public void ChangeStateRefusesACheckedOutFileAndAnswersNothingForNothing()
        {
            var client = _server.LoggedIn();
            Assert.True((bool)client.CheckOut("Projects/Workflow/locked.txt")["Succeeded"]);
            var result = client.First("ChangeState", new[] { Item("locked.txt", 311) });
            Assert.False((bool)result["Succeeded"]);
            Assert.Equal("admin", (string)result["LockedBy"]);
            Assert.Equal("The file must be checked in.", (string)result["Error"]);
            var none = ChangeState(client);
            Assert.Equal(0, (int)none["succeeded"]);
            Assert.Empty(none["results"]);
            Assert.True((bool)client.CheckOut("Projects/Workflow/locked.txt", "UndoCheckOut")["Succeeded"]);
        }

        [Fact]
        public void FilesTakingTheSameTransitionGoInOneBatch()
        {
            // batch-a and batch-b are submitted in one batch, which carries one comment (the last file's);
            // batch-c is rejected in a batch of its own.
            var client = _server.LoggedIn();
            var result = ChangeState(client, Item("batch-a.txt", 311, null, "First"), Item("batch-b.txt", 311, null, "Second"), Item("batch-c.txt", 313, null, "Rework"));
            Assert.Equal(3, (int)result["succeeded"]);
            var models = Transitions(client, "[{\"Path\":\"Projects/Workflow\",\"Type\":\"d\"}]");
            Assert.Equal("Pending Approval", (string)Model(models, "batch-a.txt")["State"]["Name"]);
            Assert.Equal("Pending Approval", (string)Model(models, "batch-b.txt")["State"]["Name"]);
            Assert.Equal("Work in Progress", (string)Model(models, "batch-c.txt")["State"]["Name"]);
            Assert.Equal(new[] { "Second", "Second", "Rework" }, new[] { "batch-a.txt", "batch-b.txt", "batch-c.txt" }.Select(n => LastComment(client, n)).ToArray());
        }

        [Fact]
        public void OnlyPermittedUsersMayRunATransition()
        {
            var review = "[{\"Path\":\"Projects/Workflow/review.txt\",\"Type\":\"f\"}]";
            var admin = Transitions(_server.LoggedIn(), review)[0];
            var engineer = Transitions(_server.LoggedIn("jdoe", "secret"), review)[0];
            var viewer = Transitions(_server.LoggedIn("viewer", "viewer"), "[{\"Path\":\"Projects/Workflow/plan.txt\",\"Type\":\"f\"}]")[0];
            Assert.True((bool)Transition(admin, "Approve")["Allowed"]);
            Assert.False((bool)Transition(engineer, "Approve")["Allowed"]);
            Assert.False((bool)Transition(engineer, "Reject")["Allowed"]);
            Assert.False((bool)Transition(viewer, "Submit")["Allowed"]);

            var refused = _server.LoggedIn("jdoe", "secret").First("ChangeState", new[] { Item("review.txt", 313, null, "No") });
            Assert.False((bool)refused["Succeeded"]);
            Assert.Equal("You do not have permission to do this.", (string)refused["Error"]);
        }

        [Fact]
        public void AParallelTransitionWaitsForItsApprovalsAndCanBeRevoked()
        {
            var file = "[{\"Path\":\"Projects/Workflow/signoff.txt\",\"Type\":\"f\"}]";
            var admin = _server.LoggedIn();
            var engineer = _server.LoggedIn("jdoe", "secret");
            Assert.Equal(1, (int)ChangeState(admin, "signoff.txt", 371)["succeeded"]);
            var mine = Transition(Transitions(admin, file)[0], "Sign off");
            Assert.True((bool)mine["Revoke"]);
            Assert.Equal("Revoke Sign off", (string)mine["ViewName"]);
            var theirs = Transitions(engineer, file)[0];
            Assert.Equal("In Review", (string)theirs["State"]["Name"]);
            Assert.Equal("Sign off: approved 1 of 2 required", (string)Transition(theirs, "Sign off")["ViewName"]);

            Assert.Equal(1, (int)ChangeState(admin, "signoff.txt", 371)["succeeded"]);
            Assert.False((bool)Transition(Transitions(admin, file)[0], "Sign off")["Revoke"]);
            Assert.Equal(1, (int)ChangeState(admin, "signoff.txt", 371)["succeeded"]);
            Assert.Equal(1, (int)ChangeState(engineer, "signoff.txt", 371)["succeeded"]);
            Assert.Equal("Reviewed", (string)Transitions(admin, file)[0]["State"]["Name"]);
        }

        [Fact]
        public void CommentsAreRequiredByTheTransitionOrByTheStateLeft()
        {
            // Reject asks for a comment itself; Approve because the user's group must comment to leave the state.
            var client = _server.LoggedIn();
            var review = Transitions(client, "[{\"Path\":\"Projects/Workflow/review.txt\",\"Type\":\"f\"}]")[0];
            Assert.True((bool)Transition(review, "Approve")["CommentRequired"]);
            var viewerReview = Transitions(_server.LoggedIn("viewer", "viewer"), "[{\"Path\":\"Projects/Workflow/review.txt\",\"Type\":\"f\"}]")[0];
            Assert.True((bool)Transition(viewerReview, "Reject")["CommentRequired"]);
            Assert.False((bool)Transition(viewerReview, "Approve")["CommentRequired"]);

            var noComment = client.First("ChangeState", new[] { Item("review.txt", 313) });
            Assert.False((bool)noComment["Succeeded"]);
            Assert.Equal("A comment is required for this transition.", (string)noComment["Error"]);
            Assert.Equal("Pending Approval", (string)Transitions(client, "[{\"Path\":\"Projects/Workflow/review.txt\",\"Type\":\"f\"}]")[0]["State"]["Name"]);
        }
    }

    /// <summary>The selected items' script the change-state actions are built with.</summary>
    public class WorkflowRuleTests
    {
        [Fact]
        public void NoSelectedItemsGiveAnEmptyArray()
        {
            Assert.Empty(JArray.Parse(FileListModelHelper.GenerateJS(new List<FileListModel>(), null)));
        }
    }
}
