/*
 * Reads the appSettings of src/UI/web.config into a NameValueCollection and opens a WebApplication
 * with them on that web root. xUnit creates a new instance for each test, so each test opens its
 * own application. Tests fetch elements by structure id through GetElement and cast them to
 * DatasheetElement or ContentElement. They drive the elements with Focus, NotifyAction and
 * DoRefresh, then check the shown selection. A DoRefresh result of true is expected after a change
 * that concerns the datasheet, and false after one that does not.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using Autodesk.Productstream.Compass.Webserver.Application;
using Autodesk.Productstream.Compass.Webserver.ComInterop;
using Xunit;

namespace Datasheet.Tests
{
    /// <summary>
    /// The elements that the start builds from the sample configuration, on the stand-in server.
    /// Structure ids: 1 PROJECTS, 2 PROJECTEDIT (edit window), 3 PROJECTHEAD, 4 TASKS, 5 VIEWNOTHING.
    /// </summary>
    public class ElementTests
    {
        /// <summary>
        /// The top folder is found from the test binaries; PageTests also build the trace log path
        /// from this root.
        /// </summary>
        public static readonly string WebRoot = Path.Combine(FindTop(), "src", "UI");

        private readonly WebApplication application;

        public ElementTests()
        {
            // the settings of web.config, as the session start reads them
            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(WebRoot, "web.config"));
            NameValueCollection settings = new NameValueCollection();
            // Only add elements under appSettings are read; if a key appears twice, the later
            // value wins.
            foreach (XmlElement add in config.SelectNodes("/configuration/appSettings/add"))
                settings[add.GetAttribute("key")] = add.GetAttribute("value");
            application = WebApplication.Open(settings, WebRoot);
        }

        private static string FindTop()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up one folder at a time until a folder holds Datasheet.slnx; if no ancestor
            // holds it, the walk ends in an exception instead of returning.
            while (!File.Exists(Path.Combine(dir, "Datasheet.slnx")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }

        private DatasheetElement Datasheet(int id)
        {
            return (DatasheetElement)application.GetElement(id);
        }

        private ContentElement EditWindow
        {
            get { return (ContentElement)application.GetElement(2); }
        }

        private static object Shown(DatasheetElement datasheet, string field)
        {
            // Reads from the first shown record, so the selection must not be empty.
            return datasheet.get_Shown().GetRecordAt(0).GetValue(field);
        }

        [Fact]
        public void DatasheetFollowsTheFocusOfItsParent()
        {
            DatasheetElement tasks = Datasheet(4);
            Assert.True(tasks.DoRefresh());
            // With nothing focused in the edit window, the tasks datasheet shows task 1; after
            // Focus(2) it shows task 3, which belongs to project 2.
            Assert.Equal(1, Shown(tasks, "AIMKEY"));

            EditWindow.Focus(2);
            Assert.True(tasks.DoRefresh());
            Assert.Equal(3, Shown(tasks, "AIMKEY"));
            Assert.Equal(2, Shown(tasks, "PROJECT"));
        }

        [Fact]
        public void UnchangedWhereKeepsTheSelection()
        {
            DatasheetElement tasks = Datasheet(4);
            tasks.DoRefresh();
            IWebSelection selection = tasks.get_Shown();

            // The notification names the table in lower case, as "task"; DoRefresh still returns
            // true, but the selection object must be the same instance because the where did not
            // change.
            tasks.NotifyAction(NotifyOperator.NOTIFY_SAVE, "task", 1);
            Assert.True(tasks.DoRefresh());
            Assert.Same(selection, tasks.get_Shown());
        }

        [Fact]
        public void WhereFallsBackWithoutParentRecordOrMatch()
        {
            // no where and no parent record: all records
            DatasheetElement projects = Datasheet(1);
            projects.DoRefresh();
            Assert.Equal(3, projects.get_Shown().Count);

            // VIEWNOTHING is pinned to AIMKEY=1
            DatasheetElement nothing = Datasheet(5);
            nothing.DoRefresh();
            Assert.Equal(1, nothing.get_Shown().Count);
            Assert.Equal(1, Shown(nothing, "AIMKEY"));

            // a where with no parent record: AIMKEY=1
            DatasheetElement tasks = Datasheet(4);
            // 99 matches no project record, so the where falls back to AIMKEY=1.
            EditWindow.Focus(99);
            tasks.DoRefresh();
            Assert.Equal(1, tasks.get_Shown().Count);
            Assert.Equal(1, Shown(tasks, "AIMKEY"));

            // a where that matches nothing leaves no selection and tries again on the next refresh
            EditWindow.Focus(3);
            Assert.True(tasks.DoRefresh());
            Assert.Equal(0, tasks.get_Shown().Count);
            Assert.True(tasks.DoRefresh());
        }

        [Fact]
        public void ObligatoryNotificationReportsTheEmptyField()
        {
            DatasheetElement tasks = Datasheet(4);
            EditWindow.Focus(2);
            tasks.DoRefresh();

            // Task 3 of project 2 has an empty OWNER, and the obligatory check names that field in
            // the COMException message.
            COMException error = Assert.Throws<COMException>(
                () => tasks.NotifyAction(NotifyOperator.NOTIFY_OBLIGATORY, "TASK", 3));
            Assert.Contains("OWNER", error.Message);
            // a form save skips the obligatory check
            tasks.NotifyAction(NotifyOperator.NOTIFY_FORMSAVED, "TASK", 3);
        }

        [Fact]
        public void NotificationsRequeryOnlyTheirOwnTable()
        {
            DatasheetElement tasks = Datasheet(4);
            DatasheetElement projects = Datasheet(1);
            tasks.DoRefresh();
            projects.DoRefresh();

            // A save on PROJECT must not re-query the tasks datasheet.
            tasks.NotifyAction(NotifyOperator.NOTIFY_SAVE, "PROJECT", 1);
            Assert.False(tasks.DoRefresh());

            // given to the root, a notification reaches every element
            ((WebElement)application.DocumentElement).NotifyAction(NotifyOperator.NOTIFY_DELETE, "Task", 1);
            // "Task" in mixed case also reaches the tasks datasheet, while the projects datasheet
            // stays unchanged.
            Assert.True(tasks.DoRefresh());
            Assert.False(projects.DoRefresh());
        }

        [Fact]
        public void ReadOnlyViewIsEditableOnlyInsideAnEditWindow()
        {
            // Datasheet 3 has fields and is writable because its EditWindow configuration puts it
            // inside an edit window; datasheet 5 stays read-only, and Focus on datasheet 4 throws
            // NotImplementedException.
            Assert.True(Datasheet(3).Fields.Count > 0);
            Assert.False(Datasheet(3).IsReadOnly);
            Assert.True(Datasheet(5).IsReadOnly);
            Assert.Equal("EditWindow", Datasheet(3).GetConfiguration("EditWindow").TypeString);
            Assert.Throws<NotImplementedException>(() => Datasheet(4).Focus(1));
        }
    }
}
