/*
 * Reads BOM options from /Options/DemoVault/<path>, BOM rows from /Bom with a JSON filter built by
 * hand, and thumbnails from /Thumbnails. Answers are parsed with JavaScriptSerializer into
 * dictionaries and ArrayLists. Rows and Boms flatten them into short strings, so each assertion
 * compares a single line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace Backend.Tests
{
    /// <summary>I1-I3: BOM options, BOM contents and BOM thumbnails, through the started program.</summary>
    [Collection("server")]
    public class BomTests
    {
        /// <summary>
        /// Vault-relative paths of the sample assembly and its drawing, used as the filter Path.
        /// </summary>
        private const string Assembly = "Projects/Widget/widget.sldasm";
        private const string Drawing = "Projects/Widget/widget.slddrw";
        private readonly ServerFixture _server;

        public BomTests(ServerFixture server)
        {
            _server = server;
        }

        private static Dictionary<string, object> Parse(string json)
        {
            // JavaScriptSerializer turns JSON objects into Dictionary<string, object> and arrays
            // into ArrayList, which List and the casts below rely on.
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
        }

        private static Dictionary<string, object> Bom(Client client, int id, int type, string path, string viewMode, bool bomFirst = false, string config = "Default")
        {
            // Path and config go in unescaped, so they must hold no quote or backslash. With id
            // 500 and type 0 the text starts {"Bom":{"Id":500,"Type":0},"Mode":0, and Mode is
            // always sent as 0.
            string filter = "{\"Bom\":{\"Id\":" + id + ",\"Type\":" + type + "},\"Mode\":0,\"Config\":\"" + config + "\",\"Path\":\"" + path +
                "\",\"ViewMode\":\"" + viewMode + "\",\"BomFirst\":" + (bomFirst ? "true" : "false") + "}";
            return Parse(client.PostJson("/Bom", filter).Body);
        }

        private static List<Dictionary<string, object>> List(object value)
        {
            // Throws if the value is not an array of objects, so a missing key or a wrong shape
            // fails the test.
            return ((System.Collections.ArrayList)value).Cast<Dictionary<string, object>>().ToList();
        }

        // "name x quantity" of each row, children in brackets.
        private static string Rows(object children, string nameColumn, string quantityColumn)
        {
            // A row widget.sldasm with quantity 1 and children bracket.sldprt (2) and shaft.sldprt
            // (1) becomes "widget.sldasm x1 [bracket.sldprt x2, shaft.sldprt x1]"; rows without
            // children get no brackets.
            return string.Join(", ", List(children).Select(r =>
            {
                var cells = (Dictionary<string, object>)r["Cells"];
                string kids = List(r["Children"]).Count == 0 ? "" : " [" + Rows(r["Children"], nameColumn, quantityColumn) + "]";
                return cells[nameColumn] + " x" + cells[quantityColumn] + kids;
            }));
        }

        private static string Boms(Dictionary<string, object> options)
        {
            // Each BOM becomes Id:Type, joined by ", "; no BOMs give "", as the guest test
            // expects.
            return string.Join(", ", List(options["Boms"]).Select(b => b["Id"] + ":" + b["Type"]));
        }

        [Fact]
        public void OptionsAnswerTheBomsConfigurationsAndActiveConfiguration()
        {
            var options = Parse(_server.LoggedIn().Get("/Options/DemoVault/" + Assembly).Body);
            // The admin sees three BOM layouts; the viewer sees fewer in
            // UsersSeeTheirLayoutsOnlyAndNothingWithoutTheBomRight.
            Assert.Equal("500:0, 510:0, 520:4", Boms(options));
            Assert.Equal(new[] { "@", "Default", "Long" }, ((System.Collections.ArrayList)options["Configs"]).Cast<string>());
            Assert.Equal("Long", options["ActiveConfig"]);
        }

        [Fact]
        public void BomAnswersColumnsAndRowsInEachViewModeAndConfiguration()
        {
            var client = _server.LoggedIn();
            var indented = Bom(client, 500, 0, Drawing, "indented");
            // Columns are identified by mlColumnID, whose values are the keys of each row's Cells.
            Assert.Equal("501 502 503 504 505", string.Join(" ", List(indented["Columns"]).Select(c => c["mlColumnID"])));
            // Indented (and top level, for which the code sets no view flag) is a tree; the flat modes
            // total each component, parts only keeping the parts.
            string tree = "widget.sldasm x1 [bracket.sldprt x2, shaft.sldprt x1]";
            Assert.Equal(tree, Rows(indented["Children"], "501", "504"));
            Assert.Equal(tree, Rows(Bom(client, 500, 0, Drawing, "topLevel")["Children"], "501", "504"));
            Assert.Equal("bracket.sldprt x2, shaft.sldprt x1", Rows(Bom(client, 500, 0, Drawing, "parts")["Children"], "501", "504"));
            Assert.Equal("widget.sldasm x1, bracket.sldprt x2, shaft.sldprt x1", Rows(Bom(client, 500, 0, Drawing, "flattened")["Children"], "501", "504"));
            // The assembly's configurations use the shaft's own configurations (part numbers).
            Assert.Equal("WDG-101 x2, WDG-102 x1", Rows(Bom(client, 500, 0, Assembly, "indented")["Children"], "502", "504"));
            // Only the shaft's number changes with the Long configuration, from WDG-102 to
            // WDG-102-L.
            Assert.Equal("WDG-101 x2, WDG-102-L x1", Rows(Bom(client, 500, 0, Assembly, "indented", config: "Long")["Children"], "502", "504"));
            // A saved BOM is shown as a tree too.
            Assert.Equal("bracket.sldprt x2, shaft.sldprt x1", Rows(Bom(client, 520, 4, Assembly, "indented")["Children"], "501", "504"));
            var missing = Bom(client, 500, 0, "Projects/Widget/nothere.sldasm", "indented");
            // An unknown path gets a generic error and no Columns at all.
            Assert.Equal("An unknown error occurred.", missing["error"]);
            Assert.False(missing.ContainsKey("Columns"));
        }

        [Fact]
        public void ThumbnailsAnswerNoRowsWhenTheDocumentManagerRefusesItsLicence()
        {
            var client = _server.LoggedIn();
            // The row Path is an absolute file under the data folder, not a vault path.
            string path = System.IO.Path.Combine(_server.DataPath, "DemoVault", "local", "DemoVault", "Projects", "Widget", "bracket.sldprt");
            var response = client.PostJson("/Thumbnails", "{\"rows\":[{\"Id\":602,\"Path\":\"" + path + "\"}]}");
            // The answer is an empty array: the row gets neither a thumbnail nor an error entry.
            Assert.Equal("[]", response.Body);
        }

        [Fact]
        public void HiddenColumnsAreDroppedAndTheLayoutDefaultsApplyFirst()
        {
            // With bomFirst the layout's defaults replace the request's, so "indented" comes back
            // as flattened with Mode 1.
            var bom = Bom(_server.LoggedIn(), 510, 0, Drawing, "indented", bomFirst: true);
            // Layout 510 hides some columns, leaving three.
            Assert.Equal("511 512 513", string.Join(" ", List(bom["Columns"]).Select(c => c["mlColumnID"])));
            var filter = (Dictionary<string, object>)bom["Filter"];
            Assert.Equal("flattened", filter["ViewMode"]);
            Assert.Equal(1, filter["Mode"]);
            Assert.Equal("widget.sldasm x1, bracket.sldprt x2, shaft.sldprt x1", Rows(bom["Children"], "511", "513"));
        }

        [Fact]
        public void UsersSeeTheirLayoutsOnlyAndNothingWithoutTheBomRight()
        {
            var viewer = _server.LoggedIn("viewer", "viewer");
            // The viewer gets layouts 500 and 520 but not 510.
            Assert.Equal("500:0, 520:4", Boms(Parse(viewer.Get("/Options/DemoVault/" + Assembly).Body)));
            // The guest may only see the Archive folder, without the right to view computed BOMs.
            var guest = _server.LoggedIn("guest", "guest");
            var options = Parse(guest.Get("/Options/DemoVault/Archive/note-01.txt").Body);
            Assert.Equal("", Boms(options));
            Assert.Null(options["ActiveConfig"]);
            var bom = Bom(guest, 500, 0, "Archive/note-01.txt", "indented");
            // The refusal comes back under debug.exception instead of the error key used for the
            // unknown path.
            Assert.Equal("This action is not allowed.", ((Dictionary<string, object>)bom["debug"])["exception"]);
        }
    }
}
