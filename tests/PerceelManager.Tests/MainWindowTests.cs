/*
 * Drives frmMain through its buttons and list box as a user would, on fields written by
 * ProgramFixture.WriteField into the PC and stick folders. Press clicks a button and pumps the
 * message loop until the window's private worker is done, so every assertion sees the finished
 * job. Dialog answers are queued with app.Answer before the press, and app.Messages collects the
 * texts shown. Select and Rows read and change list rows: fields appear as KMLField rows, their
 * operations follow as indented KMLOperation rows, and "*" marks the model's selection flags.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Mivatix.Common;
using PerceelManager2009.Classes;
using PerceelManager2009.Forms;
using Xunit;

namespace PerceelManager.Tests
{
    /// <summary>The main window's jobs, pressed through its buttons as a user does</summary>
    public class MainWindowTests
    {
        /// <summary>
        /// A fixed UTC creation time keeps written fields comparable; the sort and copy tests shift
        /// it by years or days.
        /// </summary>
        static readonly DateTime Created = new DateTime(2020, 6, 5, 10, 0, 0, DateTimeKind.Utc);

        /// <summary>Presses the window's button and pumps until its BackgroundWorker (if started) is done</summary>
        static void Press(ProgramFixture app, string button)
        {
            ((Button)app.Window.Controls.Find(button, true)[0]).PerformClick();
            // Reads the private field "worker" by reflection, so renaming that field breaks every
            // test that uses Press.
            var worker = (BackgroundWorker)typeof(frmMain).GetField("worker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app.Window);
            // BackgroundWorker posts its completion to the UI thread and stays IsBusy until that
            // posted call runs, so the loop must pump DoEvents. A button that starts no worker
            // skips the loop.
            while (worker.IsBusy)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // One more pump runs anything the completion handler itself posted.
            Application.DoEvents();
        }

        /// <summary>Selects the list row showing this field or operation name</summary>
        static void Select(ProgramFixture app, string name, bool select = true)
        {
            // FindIndex gives -1 for an unknown name, and SetSelected then throws
            // ArgumentOutOfRangeException. Any row that is neither KMLField nor KMLOperation would
            // throw InvalidCastException.
            int row = app.List.Items.Cast<object>().ToList().FindIndex(i => (i is KMLField f ? f.Name : ((KMLOperation)i).Name) == name);
            // Changing the selection raises the list's events, through which the window selects a
            // field together with its operations.
            app.List.SetSelected(row, select);
        }

        /// <summary>
        /// Operations are indented two spaces, and "*" comes from each item's Selected flag rather
        /// than from the list box selection.
        /// </summary>
        static string[] Rows(ProgramFixture app) =>
            app.List.Items.Cast<object>().Select(i => i is KMLField f ? f.Name + (f.Selected ? "*" : "") : "  " + ((KMLOperation)i).Name + (((KMLOperation)i).Selected ? "*" : "")).ToArray();

        /// <summary>Adds folders (points, lines, tasks, overlap, coverage) to a field file</summary>
        static void AddFolders(string path, string folders) => File.WriteAllText(path, File.ReadAllText(path).Replace("</Document>", folders + "</Document>"));

        /// <summary>
        /// Writes created and updated in two different date formats; the updated value is ISO 8601
        /// with "Z".
        /// </summary>
        static string Task(string id) => $"<Task id=\"{id}\"><created>5-6-2020 10:00:00</created><updated>2020-06-05T10:00:00Z</updated></Task>";

        static string[] Names(string path, string xpath) =>
            LoadXml(path).SelectNodes(xpath).Cast<XmlNode>().Select(n => n.InnerText).ToArray();

        static XmlDocument LoadXml(string path)
        {
            var document = new XmlDocument();
            document.Load(path);
            return document;
        }

        /// <summary>
        /// Task data files sit in a year subfolder. The content's ID "x" is what the renumbered
        /// copy later expects as "x-2".
        /// </summary>
        static string TaskData(string root, string file)
        {
            Directory.CreateDirectory(Path.Combine(root, "2020"));
            string path = Path.Combine(root, "2020", file);
            File.WriteAllText(path, "<Task ID=\"x\"/>");
            return path;
        }

        [Fact]
        public void SourcesListTheirFieldsAndRowsSelectFieldsWithTheirOperations()
        {
            using var app = new ProgramFixture();
            ProgramFixture.WriteField(app.PcFolder, "a.kml", "A", Created, 1f, "Spraying", "Seeding");
            ProgramFixture.WriteField(app.UsbFolder, "old.kml", "Old", Created.AddYears(-1), 1f);
            ProgramFixture.WriteField(app.UsbFolder, "new.kml", "New", Created, 1f);
            File.WriteAllText(Path.Combine(app.UsbFolder, "broken.kml"), "<kml><Document>");
            app.Start();

            // an operation row selects its field; a field row all its operations, and unselects them again
            Select(app, "Seeding");
            Assert.Equal(new[] { "A*", "  Spraying", "  Seeding*" }, Rows(app));
            Select(app, "A", false);
            Select(app, "A");
            Assert.Equal(new[] { "A*", "  Spraying*", "  Seeding*" }, Rows(app));

            // the stick, sorted by date (newest first) as the setup says; the corrupted file is named
            app.Controller.MySettings.Sort = SortMode.Date;
            Press(app, "btnSourceUSB");
            Assert.Equal(new[] { "New", "Old" }, Rows(app));
            // Single proves that starting on the PC showed no message and that the corrupted file
            // is reported once, by its full path.
            Assert.Equal("These files could not be read:" + Environment.NewLine + Path.Combine(app.UsbFolder, "broken.kml"), app.Messages.Single());

            Directory.Delete(app.UsbFolder, true);
            Press(app, "btnSourceUSB");
            Assert.Empty(Rows(app));
            Assert.Equal("The USB stick was not found. Insert the stick and try again.", app.Messages.Last());
            Press(app, "btnSourcePC");
            // Three rows: A and its two operations.
            Assert.Equal(3, Rows(app).Length);
        }

        [Fact]
        public void CopyFromThePcTakesTaskOverlapAndCoverageFilesAndOnlyTheSelectedOperations()
        {
            using var app = new ProgramFixture();
            string field = ProgramFixture.WriteField(app.PcFolder, "a.kml", "A", Created, 1f, "Spraying");
            AddFolders(field, $"<Folder><name>tasks</name>{Task("T1")}</Folder><Folder><name>overlap</name><snippet>ov1.xml</snippet></Folder><Folder><name>coverage</name><snippet>cov1</snippet></Folder>");
            TaskData(MivatixEnvironment.GetFolderPath(MivatixEnvironment.DataFolder.TaskData), "T1.shp");
            File.WriteAllText(Path.Combine(MivatixEnvironment.GetFolderPath(MivatixEnvironment.DataFolder.Overlap), "ov1.xml"),
                "<scu><overlapArea>12340.4</overlapArea><polygon><coordsLeft>0.0872,0.9076 0.0873,0.9077 </coordsLeft><coordsRight>0.0872,0.9075 0.0873,0.9076 </coordsRight></polygon></scu>");
            foreach (string extension in new[] { ".xml", ".shp", ".shx", ".dbf" })
                File.WriteAllText(Path.Combine(MivatixEnvironment.GetFolderPath(MivatixEnvironment.DataFolder.Coverage), "cov1" + extension), extension);
            ProgramFixture.WriteField(app.PcFolder, "b.kml", "B", Created, 1f, "One", "Two", "Three");
            app.Start();

            Select(app, "A");
            Select(app, "Two");
            CultureInfo culture = CultureInfo.DefaultThreadCurrentCulture;
            // DefaultThreadCurrentCulture also reaches the worker's thread-pool thread. The area
            // 12340.4 m² divided by 10000 is 1.23404 ha, expected as "1,234 ha" with a decimal
            // comma, while the coordinates keep a decimal point.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("nl-NL"); // a decimal comma on the worker's thread
            try
            {
                Press(app, "btnCopy");
            }
            finally
            {
                // Restored in finally, so later tests are not left with the Dutch culture.
                CultureInfo.DefaultThreadCurrentCulture = culture;
            }

            Assert.Equal("Copying finished.", app.Messages.Single());
            // A has all its operations selected, so its file is expected on the stick byte for
            // byte.
            Assert.Equal(File.ReadAllText(field), File.ReadAllText(Path.Combine(app.UsbFolder, "a.kml")));
            Assert.True(File.Exists(Path.Combine(app.UsbFolder, "TaskData", "2020", "T1.shp")));
            Assert.True(File.Exists(Path.Combine(app.UsbFolder, "Overlap", "ov1.xml")));
            Assert.Equal(4, Directory.GetFiles(Path.Combine(app.UsbFolder, "Coverage"), "cov1.*").Length);
            // the overlap report: the field and the overlap polygon in degrees, its area in ha
            XmlDocument report = LoadXml(Path.Combine(app.UsbFolder, "Overlap", "ov1.kml"));
            Assert.Equal("A", report.SelectSingleNode("kml/Document/name").InnerText);
            Assert.Contains("1,234 ha", report.SelectSingleNode("kml/Document/Placemark[name='Coverage']/description").InnerText);
            Assert.StartsWith("4.99", report.SelectSingleNode("//LinearRing/coordinates").InnerText); // longitude first

            // B has only "Two" selected, so its copy on the stick keeps only that operation.
            Assert.Equal(new[] { "Two" }, Names(Path.Combine(app.UsbFolder, "b.kml"), "kml/Document/Folder[name='operations']/Operation/name"));
        }

        [Fact]
        public void CopyOntoAnExistingFieldIsCancelledMergedOrOverwritten()
        {
            using var app = new ProgramFixture();
            string pc = ProgramFixture.WriteField(app.PcFolder, "a.kml", "A", Created, 1f, "Spraying");
            AddFolders(pc, $"<Folder><name>points</name><Placemark id=\"1\"><name>Stone</name></Placemark></Folder><Folder><name>lines</name><Placemark id=\"1\"><name>Ditch</name><TimeStamp><when>2020-06-05T10:00:00Z</when></TimeStamp></Placemark></Folder><Folder><name>tasks</name>{Task("T1")}</Folder>");
            string usb = ProgramFixture.WriteField(app.UsbFolder, "a.kml", "A", Created, 1f, "Seeding");
            AddFolders(usb, $"<Folder><name>points</name><Placemark id=\"2\"><name>Pole</name></Placemark></Folder><Folder><name>lines</name><Placemark id=\"2\"><name>Hedge</name><TimeStamp><when>2020-06-05T10:00:00Z</when></TimeStamp></Placemark></Folder><Folder><name>tasks</name>{Task("T2")}</Folder><Folder><name>overlap</name><snippet>ov2.xml</snippet></Folder>");
            TaskData(Path.Combine(app.UsbFolder, "TaskData"), "T2.xml");
            Directory.CreateDirectory(Path.Combine(app.UsbFolder, "Overlap"));
            File.WriteAllText(Path.Combine(app.UsbFolder, "Overlap", "ov2.xml"), "<scu/>");
            string pcText = File.ReadAllText(pc);
            app.Start();
            Press(app, "btnSourceUSB");

            // Each copy round queues its answer and selects A before pressing Copy. Cancel must
            // leave the PC file untouched.
            app.Answer("Cancel");
            Select(app, "A");
            Press(app, "btnCopy");
            Assert.Equal(pcText, File.ReadAllText(pc));

            app.Answer("Merge");
            Select(app, "A");
            Press(app, "btnCopy");
            // Merge keeps the PC entries first and appends the stick's, for points, lines, tasks
            // and operations alike. It also brings the stick's task and overlap files into the
            // program's folders.
            Assert.Equal(new[] { "Stone", "Pole" }, Names(pc, "kml/Document/Folder[name='points']/Placemark/name"));
            Assert.Equal(new[] { "Ditch", "Hedge" }, Names(pc, "kml/Document/Folder[name='lines']/Placemark/name"));
            Assert.Equal(new[] { "T1", "T2" }, Names(pc, "kml/Document/Folder[name='tasks']/Task/@id"));
            Assert.Equal(new[] { "Spraying", "Seeding" }, Names(pc, "kml/Document/Folder[name='operations']/Operation/name"));
            Assert.True(File.Exists(Path.Combine(MivatixEnvironment.GetFolderPath(MivatixEnvironment.DataFolder.TaskData), "2020", "T2.xml")));
            Assert.Equal(new[] { "ov2.xml" }, Names(pc, "kml/Document/Folder[name='overlap']/snippet"));
            Assert.True(File.Exists(Path.Combine(MivatixEnvironment.GetFolderPath(MivatixEnvironment.DataFolder.Overlap), "ov2.xml")));

            app.Answer("Overwrite");
            Select(app, "A");
            Press(app, "btnCopy");
            // Overwrite replaces the PC file with the stick's text.
            Assert.Equal(File.ReadAllText(usb), File.ReadAllText(pc));
            // Skip(4) passes over the messages of the cancelled and merged rounds.
            Assert.Equal(new[] { "'A' already exists.", "Copying finished." }, app.Messages.Skip(4));

            // another date: the field and its task data are copied under the stick's next free number
            ProgramFixture.WriteField(app.UsbFolder, "c.kml", "C", Created.AddDays(1), 1f);
            ProgramFixture.WriteField(app.UsbFolder, "c-1.kml", "C-1", Created, 1f);
            AddFolders(ProgramFixture.WriteField(app.PcFolder, "c.kml", "C", Created, 1f), $"<Folder><name>tasks</name>{Task("T3")}</Folder>");
            foreach (string extension in new[] { ".dbf", ".shp", ".shx", ".xml" })
                TaskData(MivatixEnvironment.GetFolderPath(MivatixEnvironment.DataFolder.TaskData), "T3" + extension);
            string copy = File.ReadAllText(Path.Combine(app.UsbFolder, "c-1.kml"));
            Press(app, "btnSourcePC");
            app.Answer("Merge");
            Select(app, "C");
            Press(app, "btnCopy");
            // The queued Merge answer must leave c-1.kml with its text unchanged.
            Assert.Equal(copy, File.ReadAllText(Path.Combine(app.UsbFolder, "c-1.kml")));
            Assert.Equal(new[] { "C-2" }, Names(Path.Combine(app.UsbFolder, "c-2.kml"), "kml/Document/Folder[name='field']/snippet"));
            Assert.Equal(new[] { "x-2" }, Names(Path.Combine(app.UsbFolder, "TaskData", "2020", "T3-2.xml"), "Task/@ID"));
        }

        [Fact]
        public void DeleteRemovesAFieldWithItsTaskDataOrOneOperation()
        {
            using var app = new ProgramFixture();
            string a = ProgramFixture.WriteField(app.PcFolder, "a.kml", "A", Created, 1f, "Spraying");
            AddFolders(a, $"<Folder><name>tasks</name>{Task("T1")}</Folder>");
            string task = TaskData(MivatixEnvironment.GetFolderPath(MivatixEnvironment.DataFolder.TaskData), "T1.xml");
            string b = ProgramFixture.WriteField(app.PcFolder, "b.kml", "B", Created, 1f, "One", "Two");
            app.Start();

            // A is selected whole, but of B only "One" is selected.
            Select(app, "A");
            Select(app, "One");
            app.Answer("OK");
            // The first OK answers "Delete the selected fields?", and the applyToAll OK answers
            // each per-field question. Only A is asked about, as the two messages below show.
            app.Answer("OK", applyToAll: true); // for A; B, with only one operation selected, keeps its file
            Press(app, "btnDelete");

            Assert.Equal(new[] { "Delete the selected fields?", "Delete field 'A'?" }, app.Messages);
            Assert.False(File.Exists(a));
            // Deleting a field also deletes the task data its tasks folder names.
            Assert.False(File.Exists(task));
            Assert.Equal(new[] { "Two" }, Names(b, "kml/Document/Folder[name='operations']/Operation/name"));
            Assert.Equal(new[] { "B", "  Two" }, Rows(app));

            // Cancel for all: each field keeps its file, without the selected operations
            ProgramFixture.WriteField(app.PcFolder, "d.kml", "D", Created, 1f, "Three");
            ProgramFixture.WriteField(app.PcFolder, "e.kml", "E", Created, 1f, "Four");
            Press(app, "btnSourcePC");
            Select(app, "D");
            Select(app, "E");
            app.Answer("OK");
            // With Cancel for all, D and E keep their files but lose their selected operations, so
            // they are listed without operation rows.
            app.Answer("Cancel", applyToAll: true);
            Press(app, "btnDelete");
            Assert.Equal(new[] { "B", "  Two", "D", "E" }, Rows(app));

            // a field on the stick takes the stick's overlap and coverage files, not the PC's of the same name
            string c = ProgramFixture.WriteField(app.UsbFolder, "c.kml", "C", Created, 1f);
            AddFolders(c, "<Folder><name>overlap</name><snippet>ov.xml</snippet></Folder><Folder><name>coverage</name><snippet>cov</snippet></Folder>");
            string[] files = { Path.Combine(MivatixEnvironment.GetFolderPath(MivatixEnvironment.DataFolder.Overlap), "ov.xml"), Path.Combine(MivatixEnvironment.GetFolderPath(MivatixEnvironment.DataFolder.Coverage), "cov.shp"),
                Path.Combine(app.UsbFolder, "Overlap", "ov.xml"), Path.Combine(app.UsbFolder, "Coverage", "cov.shp") };
            foreach (string file in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "");
            }
            Press(app, "btnSourceUSB");
            Select(app, "C");
            Press(app, "btnDelete");
            // The results follow the order of files: the PC's overlap and coverage files remain,
            // and the stick's are deleted.
            Assert.Equal(new[] { true, true, false, false }, files.Select(File.Exists));
        }

        [Fact]
        public void RenameChangesTheFieldFileOrOperationButNotOntoAnExistingName()
        {
            using var app = new ProgramFixture();
            ProgramFixture.WriteField(app.PcFolder, "a.kml", "A", Created, 1f, "Spraying");
            ProgramFixture.WriteField(app.PcFolder, "b.kml", "B", Created, 1f);
            app.Start();
            TextBox name = (TextBox)app.Window.Controls.Find("txtName", true)[0];

            // Selecting a row puts its name in txtName, and Rename applies the edited text to the
            // selected field or operation.
            Select(app, "A");
            Assert.Equal("A", name.Text);
            name.Text = "North";
            Press(app, "btnRename");
            Select(app, "Spraying");
            name.Text = "Seeding";
            Press(app, "btnRename");
            // The list is sorted again, so "North" now follows "B".
            Assert.Equal(new[] { "B", "North", "  Seeding" }, Rows(app));
            // The renamed file is expected as lower-case "north.kml", with the snippet holding
            // "North".
            string north = Path.Combine(app.PcFolder, "north.kml");
            Assert.Equal(new[] { "North" }, Names(north, "kml/Document/Folder[name='field']/snippet"));
            Assert.Equal(new[] { "Seeding" }, Names(north, "kml/Document/Folder[name='operations']/Operation/name"));

            Select(app, "B");
            name.Text = "North";
            Press(app, "btnRename");
            // The rename is refused with a message, and b.kml stays where it was.
            Assert.Equal("A field with this name already exists.", app.Messages.Single());
            Assert.True(File.Exists(Path.Combine(app.PcFolder, "b.kml")));
        }

        [Fact]
        public void SetupIsSavedAndSortsTheList()
        {
            using var app = new ProgramFixture();
            ProgramFixture.WriteField(app.PcFolder, "a.kml", "A", Created.AddYears(-1), 1f);
            ProgramFixture.WriteField(app.PcFolder, "b.kml", "B", Created, 1f);
            app.Start();
            // The timer is set up before the press because PerformClick blocks in the modal setup
            // dialog. Its ticks run in that dialog's message loop, and it disposes itself on the
            // first tick that finds the dialog visible, so the changes are made once.
            var timer = new System.Windows.Forms.Timer { Interval = 50, Enabled = true };
            timer.Tick += (s, e) =>
            {
                Form setup = Application.OpenForms.OfType<frmSetup>().FirstOrDefault(f => f.Visible);
                if (setup == null)
                    return;
                timer.Dispose();
                ((ComboBox)setup.Controls.Find("cmbSortMethod", true)[0]).SelectedIndex = (int)SortMode.Date;
                ((ComboBox)setup.Controls.Find("cmbExportMethod", true)[0]).SelectedIndex = 4;
                ((Button)setup.Controls.Find("btnOK", true)[0]).PerformClick();
            };

            Press(app, "btnSetup");

            Assert.Equal(new[] { "B", "A" }, Rows(app));
            // The settings are read back from disk, which proves they were saved and not only held
            // in memory.
            var settings = new Settings(Path.Combine(app.SettingsFolder, "settings.xml"));
            Assert.Equal((SortMode.Date, ExportMode.TrimbleFmX), (settings.Sort, settings.Export));
        }

        [Fact]
        public void StickFilesOfTheImportModeAreListedAndTheSelectedOnesConverted()
        {
            using var app = new ProgramFixture();
            string folder = Path.Combine(app.Home, "usb", "shapes");
            ImportTests.WriteShapes(folder, "NorthGrenze", true, (0, ImportTests.Square(5, 52, 0.002)));
            ImportTests.WriteShapes(folder, "SouthGrenze", true, (0, ImportTests.Square(5, 51, 0.002)));
            app.Start();
            // The import mode is set before the stick press, so the list shows that mode's
            // BoundaryFile items instead of fields.
            app.Controller.MySettings.Import = ImportMode.ShapefileBoundary;

            Press(app, "btnSourceUSB");
            // Sorted because the listing order is not asserted.
            Assert.Equal(new[] { "NorthGrenze", "SouthGrenze" }, app.List.Items.Cast<BoundaryFile>().Select(f => f.Name).OrderBy(n => n));
            app.List.SetSelected(app.List.Items.Cast<BoundaryFile>().ToList().FindIndex(f => f.Name == "SouthGrenze"), true);
            Press(app, "btnCopy");

            // Only the selected file is converted.
            Assert.Equal(new[] { "SouthGrenze.kml" }, Directory.GetFiles(app.PcFolder).Select(Path.GetFileName));
            Assert.Contains("Copying finished.", app.Messages);
        }

        /// <summary>Starts the Dropbox client's stand-in, stubs/dropbox/dropbox.py, on the Dropbox folder</summary>
        static Process StartDropbox(string dropboxFolder)
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries until a folder holds "stubs". If none is found,
            // GetDirectoryName ends at null and Path.Combine throws ArgumentNullException.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root);
            // Runs without the shell, so "python3" must be found on the PATH.
            return Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(root, "stubs", "dropbox", "dropbox.py")}\" \"{dropboxFolder}\"") { UseShellExecute = false });
        }

        /// <summary>Pumps the window until the Cloud Sync label shows the status; the Dropbox polls every 500 ms</summary>
        static void AssertCloudSync(ProgramFixture app, string status)
        {
            Control label = app.Window.Controls.Find("lblDropbox", true)[0];
            // Waits up to 500 × 20 ms, about 10 seconds, while pumping so the window's polling can
            // update the label. After that the assertion reports the last text seen.
            for (int i = 0; i < 500 && label.Text != "Cloud Sync: " + status; i++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.Equal("Cloud Sync: " + status, label.Text);
        }

        [Fact]
        public void CloudSyncShowsItsStatusAndExitEndsTheSession()
        {
            using var app = new ProgramFixture();
            app.Start();
            // The same window is checked against a process watching the home folder and then one
            // watching the stick folder, each expected to give its own status.
            foreach ((string dropboxFolder, string status) in new[] { (app.Home, "up to date"), (app.UsbFolder, "folder not in Dropbox") })
            {
                Process dropbox = StartDropbox(dropboxFolder);
                try
                {
                    AssertCloudSync(app, status);
                }
                finally
                {
                    // Killed in finally, so the process never outlives a failed assertion. Once
                    // none runs, the label must show "not running".
                    dropbox.Kill();
                }
            }
            AssertCloudSync(app, "not running");

            Press(app, "btnExit");
            // Exit writes the session end to the log and disposes the window.
            Assert.Contains("End of session", app.Log());
            Assert.True(app.Window.IsDisposed);
        }
    }
}
