/*
 * Tests the running site over HTTP. Get fetches datasheet.aspx for a structure id. Post rebuilds
 * that page's form from the returned HTML, applies the changes and posts it back, either as a full
 * postback or as an UpdatePanel async postback. Field, Value and Text use regexes to find a
 * field's control by its internal_ id prefix and read its value back out of the markup. Each test
 * instance has its own HttpClient and cookie container, so Get and Post within one test share one
 * session. Some tests also read the trace log, where UpdateField and CallFunction lines show what
 * the server wrote or called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web;
using Xunit;

namespace Datasheet.Tests
{
    /// <summary>
    /// The datasheet pages as the site started by site.sh serves them (DATASHEET_PORT, default 8080).
    /// Each test is a session of its own, so it starts from the sample data.
    /// </summary>
    public class PageTests
    {
        /// <summary>
        /// The port comes from DATASHEET_PORT, or 8080 when that is unset; every URL is built under
        /// /Pages/.
        /// </summary>
        private static readonly string Site = "http://127.0.0.1:" +
            (Environment.GetEnvironmentVariable("DATASHEET_PORT") ?? "8080") + "/Pages/";

        /// <summary>
        /// WebRoot is the top folder plus src/UI, so going up two folders leads to .run/trace.log
        /// in the top folder.
        /// </summary>
        private static readonly string TraceLog = Path.Combine(ElementTests.WebRoot, "..", "..", ".run", "trace.log");

        /// <summary>
        /// The cookie container keeps the session cookie, so a Post reaches the same session as the
        /// Get before it.
        /// </summary>
        private readonly HttpClient client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });

        private string Get(int id)
        {
            return client.GetStringAsync(Site + "datasheet.aspx?id=" + id).Result;
        }

        /// <summary>
        /// Posts the page's form back as its scripts do, with the changed values; async as an
        /// UpdatePanel posts when asyncPanel is given.
        /// </summary>
        private string Post(int id, string page, string target, Dictionary<string, string> changes, string asyncPanel = null)
        {
            // Every named input is posted with its value, as a browser would post it. An unchecked
            // checkbox is left out, and a checked one without a value posts "on".
            Dictionary<string, string> form = new Dictionary<string, string>();
            foreach (Match input in Regex.Matches(page, "<input ([^>]*)>"))
            {
                string name = Attribute(input.Value, "name");
                if (name != null && (!input.Value.Contains("type=\"checkbox\"") || input.Value.Contains("checked")))
                    form[name] = Attribute(input.Value, "value") ?? "on";
            }
            // For each select, takes the value of the first option marked selected="selected". The
            // regex needs selected to come before value in the option; Singleline lets .*? cross
            // line breaks.
            foreach (Match select in Regex.Matches(page, "<select name=\"([^\"]*)\".*?selected=\"selected\" value=\"([^\"]*)\"", RegexOptions.Singleline))
                form[select.Groups[1].Value] = select.Groups[2].Value;
            // A change with a null value removes the key, which is how a checkbox is unchecked.
            foreach (KeyValuePair<string, string> change in changes)
                if (change.Value == null)
                    form.Remove(change.Key);
                else
                    form[change.Key] = change.Value;
            form["__EVENTTARGET"] = target;
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Site + "datasheet.aspx?id=" + id);
            if (asyncPanel != null)
            {
                // The ScriptManager's form key is read from the page's _initialize('...') call and
                // set to "panel|target". Together with __ASYNCPOST and the X-MicrosoftAjax header,
                // this makes the server answer with a delta of |updatePanel|id| parts instead of a
                // whole page.
                form[Regex.Match(page, "_initialize\\('([^']*)'").Groups[1].Value] = asyncPanel + "|" + target;
                form["__ASYNCPOST"] = "true";
                request.Headers.Add("X-MicrosoftAjax", "Delta=true");
            }
            request.Content = new FormUrlEncodedContent(form);
            HttpResponseMessage response = client.SendAsync(request).Result;
            // Any status other than 200 fails the test here, before the body is read.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        private static string Attribute(string tag, string name)
        {
            // The attribute must follow a space and be in double quotes; its value is
            // HTML-decoded, and an absent attribute gives null.
            Match match = Regex.Match(tag, " " + name + "=\"([^\"]*)\"");
            return match.Success ? HttpUtility.HtmlDecode(match.Groups[1].Value) : null;
        }

        /// <summary>The tag of a field's control.</summary>
        private static string Field(string page, string name)
        {
            // Matches from the < that opens the element with id internal_NAME, through its tag, up
            // to the next <. For a span holding 1, the result is the opening tag followed by "1".
            Match match = Regex.Match(page, "<[^<]*id=\"internal_" + name + "\"[^>]*>([^<]*)");
            Assert.True(match.Success, name + " is not on the page");
            return match.Value;
        }

        private static string Value(string page, string name)
        {
            return Attribute(Field(page, name), "value");
        }

        private static string Text(string page, string name)
        {
            string field = Field(page, name);
            // Text is whatever follows the first > of the matched tag, decoded; for a textarea
            // this is its content.
            return HttpUtility.HtmlDecode(field.Substring(field.IndexOf('>') + 1));
        }

        private static string ShortDate(int year, int month, int day)
        {
            // Expected dates use the short date pattern of the test process's culture, so these
            // checks assume the site formats dates in the same culture.
            return new DateTime(year, month, day).ToString("d");
        }

        [Fact]
        public void DatasheetShowsEveryFieldKind()
        {
            string page = Get(1);
            Assert.Equal("1", Text(page, "KEY"));
            Assert.Equal("Harbour Bridge Renewal", Value(page, "NAME"));
            Assert.Equal("Project Harbour Bridge Renewal", Text(page, "SUMMARY"));
            Assert.Equal(ShortDate(2026, 3, 1), Value(page, "START"));
            Assert.Contains("Renewal of the deck", Text(page, "NOTE"));
            Assert.StartsWith("<textarea", Field(page, "NOTE"));
            Assert.Contains("checked", Field(page, "ACTIVE"));
            // The first option of the STATUS select must be the selected one, with value R.
            Assert.Matches("<select name=\"internal_STATUS\"[^>]*>\\s*<option selected=\"selected\" value=\"R\">Released", page);
            Assert.Equal("internal_CATEGORY_list", Attribute(Field(page, "CATEGORY"), "list"));
            Assert.Equal("/Images/project.png", Attribute(Field(page, "PICTURE"), "src"));
            Assert.Equal("demo", Text(page, "USER"));
            Assert.Equal("Example Ltd", Text(page, "COMPANY"));
            Assert.Equal("IDENT_VIEW", Text(page, "IDENTVIEW"));
            Assert.Equal("IDENTITY", Text(page, "IDENTFOLDER"));
            Assert.DoesNotContain("inactive project", page);
            Assert.Contains("background-color:#F4F6F8", page);
            Assert.Contains("top:42pt", Field(page, "CODE"));

            // numeric boxes carry the server's length and decimals; the read-only column is read only
            Assert.Equal("3", Attribute(Field(page, "PRIORITY"), "fieldLength"));
            Assert.Equal("True", Attribute(Field(page, "PRIORITY"), "isInteger"));
            Assert.Equal("10", Attribute(Field(page, "BUDGET"), "fieldLength"));
            Assert.Equal("2", Attribute(Field(page, "BUDGET"), "decLength"));
            Assert.Contains("readonly", Field(page, "CREATED"));
            Assert.Contains("mycalendar", page);

            // The stylesheet, the script and the blank placeholder image must also be served.
            foreach (string file in new string[] { "datasheet.css", "datasheet.js", "../Images/blank.gif" })
                Assert.Equal(HttpStatusCode.OK, client.GetAsync(Site + file).Result.StatusCode);
        }

        [Fact]
        public void ReadOnlyDatasheetShowsReadOnlyControls()
        {
            // In the read-only datasheet, choice fields show their text and no select is rendered.
            string page = Get(5);
            Assert.Equal("Released", Text(page, "STATUS"));
            Assert.Equal("Infrastructure", Text(page, "CATEGORY"));
            Assert.Contains("readonly", Field(page, "NAME"));
            Assert.DoesNotContain("<select", page);
        }

        [Fact]
        public void CheckBoxShowsAFlagWithoutWritingIt()
        {
            // DONE holds the text 1
            Assert.Contains("checked", Field(Get(4), "DONE"));
            // The log must hold no UpdateField line for DONE: showing the flag as checked must not
            // write it back.
            Assert.DoesNotContain("UpdateField DONE", File.ReadAllText(TraceLog));
        }

        [Fact]
        public void EditedTextIsStoredAndDependentFieldRedrawn()
        {
            string page = Get(1);
            // The postback answer already shows SUMMARY recomputed from the new NAME, and a fresh
            // Get shows that the new NAME was stored.
            string answer = Post(1, page, "NAME", new Dictionary<string, string> { { "internal_NAME", "New Bridge" } });
            Assert.Equal("Project New Bridge", Text(answer, "SUMMARY"));
            Assert.Equal("New Bridge", Value(Get(1), "NAME"));
        }

        [Fact]
        public void TextIsCleanedByItsEditFormat()
        {
            // Each edit format drops characters it does not allow: "12a5" gives "125", "ab1" gives
            // "AB" in upper case, and "Mil1ler" gives "Miller".
            Post(1, Get(1), "PRIORITY", new Dictionary<string, string> { { "internal_PRIORITY", "12a5" } });
            Assert.Equal("125", Value(Get(1), "PRIORITY"));

            Post(3, Get(3), "CODE", new Dictionary<string, string> { { "internal_CODE", "ab1" } });
            Assert.Equal("AB", Value(Get(3), "CODE"));

            Post(4, Get(4), "OWNER", new Dictionary<string, string> { { "internal_OWNER", "Mil1ler" } });
            Assert.Equal("Miller", Value(Get(4), "OWNER"));
        }

        [Fact]
        public void DateIsStoredAsDate()
        {
            // An ISO date typed into the box is stored as a date and comes back in the short date
            // pattern.
            Post(1, Get(1), "START", new Dictionary<string, string> { { "internal_START", "2027-01-15" } });
            Assert.Equal(ShortDate(2027, 1, 15), Value(Get(1), "START"));
        }

        [Fact]
        public void ChoicesAreStored()
        {
            // Removing internal_ACTIVE from the form unchecks the box; the page then shows
            // "inactive project".
            Post(1, Get(1), "internal_ACTIVE", new Dictionary<string, string> { { "internal_ACTIVE", null } });
            Post(1, Get(1), "internal_STATUS", new Dictionary<string, string> { { "internal_STATUS", "W" } });
            Post(1, Get(1), "internal_CATEGORY", new Dictionary<string, string> { { "internal_CATEGORY", "Roads" } });
            string page = Get(1);
            Assert.DoesNotContain("checked", Field(page, "ACTIVE"));
            Assert.Matches("<option selected=\"selected\" value=\"W\">", page);
            Assert.Equal("Roads", Value(page, "CATEGORY"));
            Assert.Contains("inactive project", page);
        }

        [Fact]
        public void EmptiedObligatoryAndNotUpdateableFieldsAreNotWritten()
        {
            // Emptying the obligatory NAME is refused, and the answer already shows the old name
            // again. CREATED is a read-only column, so the posted date is not written and the
            // stored date stays.
            string answer = Post(1, Get(1), "NAME", new Dictionary<string, string> { { "internal_NAME", "" } });
            Assert.Equal("Harbour Bridge Renewal", Value(answer, "NAME"));
            Post(1, Get(1), "CREATED", new Dictionary<string, string> { { "internal_CREATED", "2027-01-01" } });
            string page = Get(1);
            Assert.Equal("Harbour Bridge Renewal", Value(page, "NAME"));
            Assert.Equal(ShortDate(2026, 1, 15), Value(page, "CREATED"));
        }

        [Fact]
        public void AsyncPostbackRedrawsChangedPanels()
        {
            // Changing NAME asynchronously redraws the SUMMARY panel, which depends on it, but not
            // the CODE panel.
            string answer = Post(1, Get(1), "NAME", new Dictionary<string, string> { { "internal_NAME", "Async" } }, "NAME");
            Assert.Contains("|updatePanel|SUMMARY|", answer);
            Assert.DoesNotContain("|updatePanel|CODE|", answer);

            // with UpdateFieldsOnChanges every field is re-read
            answer = Post(4, Get(4), "TITLE", new Dictionary<string, string> { { "internal_TITLE", "Check" } }, "TITLE");
            Assert.Contains("|updatePanel|OWNER|", answer);
            Assert.Equal("Check", Value(Get(4), "TITLE"));
        }

        [Fact]
        public void ChangedIdentDeletesTheTemporaryKeys()
        {
            // A changed IDENT is stored, and ___DeleteTempKey is called on IDENT_VIEW for both
            // IDENT and FILE_NAME with ID-2001, as the log lines show.
            Post(4, Get(4), "IDENT", new Dictionary<string, string> { { "internal_IDENT", "ID-7" } });
            Assert.Equal("ID-7", Value(Get(4), "IDENT"));
            string log = File.ReadAllText(TraceLog);
            Assert.Contains("___DeleteTempKey(IDENT_VIEW IDENT ID-2001)", log);
            Assert.Contains("___DeleteTempKey(IDENT_VIEW FILE_NAME ID-2001)", log);
        }
    }
}
