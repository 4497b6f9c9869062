/*
 * The constructor points the home variable at a fresh temporary folder and starts a timer that, on
 * every tick, clicks a button in any visible message box. A test writes KML fields into PcFolder
 * first and then calls Start, which builds Controller and frmMain. Answer queues the reply before
 * the call that opens the box. The timer keeps the modal boxes from blocking the test and records
 * each box's text in Messages. Log reads the program's log from the settings folder, and Dispose
 * stops the timer, closes the window and removes the home folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Mivatix.Common;
using Mivatix.Kml;
using PerceelManager2009;
using PerceelManager2009.Forms;
using Xunit;

// Windows Forms under Mono: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PerceelManager.Tests
{
    /// <summary>
    /// The program on a temporary MIVATIX_HOME and stick folder: writes KML fields, starts Controller and frmMain as
    /// Program.Main joins them, and answers the message boxes they open with the buttons queued by Answer.
    /// </summary>
    public sealed class ProgramFixture : IDisposable
    {
        /// <summary>
        /// The GUID name keeps each fixture's files apart, and Dispose deletes the whole tree.
        /// </summary>
        public readonly string Home = Path.Combine(Path.GetTempPath(), "pm-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Both folders are computed on every read, so they are asked for only after the
        /// constructor has set the home variable.
        /// </summary>
        public string PcFolder => MivatixEnvironment.GetFolderPath(MivatixEnvironment.DataFolder.Common);
        public string SettingsFolder => MivatixEnvironment.GetFolderPath(MivatixEnvironment.SettingsFolder.Common);
        public string UsbFolder => Path.Combine(Home, "usb", "fields");
        public Controller Controller { get; private set; }
        public frmMain Window { get; private set; }
        /// <summary>The text of every message box shown</summary>
        public readonly List<string> Messages = new List<string>();

        /// <summary>
        /// Each entry holds the button text and the apply-to-all checkbox state, and message boxes
        /// take entries in queue order.
        /// </summary>
        private readonly Queue<(string button, bool applyToAll)> answers = new Queue<(string, bool)>();
        /// <summary>
        /// This is the Windows Forms timer, whose Tick runs on the UI thread, including inside a
        /// modal dialog's message loop, so it can press buttons while the test's call is blocked on
        /// the box.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 50 };

        public ProgramFixture()
        {
            // Set before any folder is resolved or created, so the usb folder and every program
            // folder fall under Home.
            Environment.SetEnvironmentVariable(MivatixEnvironment.HOME_VARIABLE, Home);
            Directory.CreateDirectory(UsbFolder);
            timer.Tick += (s, e) => PressButton();
            timer.Start();
        }

        public void Start(bool terminal = false)
        {
            // IsTerminal comes from the test, and the controller imports from the temporary usb
            // folder.
            Controller = new Controller(false) { IsTerminal = terminal, UsbFolder = UsbFolder };
            Window = new frmMain(Controller);
            Window.Show();
            // Processes queued window messages so the startup work that runs through the message
            // loop has finished before the test inspects the window.
            Application.DoEvents();
        }

        /// <summary>The next message box is answered with the button of this text (unqueued ones with OK)</summary>
        public void Answer(string button, bool applyToAll = false) => answers.Enqueue((button, applyToAll));

        private void PressButton()
        {
            // Ticks with no visible box do nothing, so the timer can run for the whole test.
            frmMessageBox box = Application.OpenForms.OfType<frmMessageBox>().FirstOrDefault(f => f.Visible);
            if (box == null)
                return;
            (string button, bool applyToAll) = answers.Count > 0 ? answers.Dequeue() : ("OK", false);
            // The text is recorded before the click, so Messages keeps the order in which boxes
            // appeared.
            Messages.Add(box.Controls.Find("lblMessage", true)[0].Text);
            // The checkbox and buttons are searched only among the children of the box's first
            // control, and Single throws unless exactly one checkbox is there.
            List<Control> controls = box.Controls[0].Controls.Cast<Control>().ToList();
            controls.OfType<CheckBox>().Single().Checked = applyToAll;
            // Hidden buttons are skipped even if their text matches, and First throws inside the
            // tick if no visible button carries the queued text.
            controls.OfType<Button>().First(b => b.Visible && b.Text == button).PerformClick();
        }

        /// <summary>
        /// Looked up by name on every read, so it needs Start to have created Window.
        /// </summary>
        public ListBox List => (ListBox)Window.Controls.Find("lstFields", true)[0];

        public string Log()
        {
            // FileShare.ReadWrite lets the log be read while the program still has it open for
            // writing.
            using var stream = new FileStream(Path.Combine(SettingsFolder, "pm.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(stream).ReadToEnd();
        }

        /// <summary>A field (reference point, one AB line, area in ha) with operations, written by the Mivatix.Kml writer</summary>
        public static string WriteField(string folder, string fileName, string name, DateTime date, float area, params string[] operations)
        {
            // Every timestamp in the file uses the same date, marked as UTC.
            geTimeStamp When() => new geTimeStamp(new geDateTime { dateTime = date, useUTC = true });
            geCoordinates C(double lat, double lon) => new geCoordinates(new geAngle90(lat), new geAngle180(lon));
            var field = new geFolder { Name = "field", Snippet = name, Creator = "TEST", TimePrimitive = When(), Description = name };
            // The invariant culture keeps the decimal point a "." whatever the machine's culture.
            field.Properties.Add(new geProperty("area", area.ToString(CultureInfo.InvariantCulture)));
            field.Features.Add(new gePlacemark { ID = "0", Name = "Reference point", Geometry = new gePoint(C(52.0, 5.0)) });
            // The reference line runs 0.001 degree north from the reference point.
            field.Features.Add(new gePlacemark { ID = "1", Name = "Reference line 1", Geometry = new geLineString(new List<geCoordinates> { C(52.0, 5.0), C(52.001, 5.0) }) });
            var operationsFolder = new geFolder { Name = "operations" };
            // Operation IDs start at 1 in argument order, and each refers to ID 1, the reference
            // line.
            for (int i = 0; i < operations.Length; i++)
                operationsFolder.Features.Add(new geOperation { ID = (i + 1).ToString(), Name = operations[i], Creator = "TEST", TimePrimitive = When(), OperationMode = geOperationModeEnum.GuidanceLine, ReferenceIds = new List<int> { 1 }, WorkWidth = new geWorkWidth { Machine = 3, Pattern = new gePattern() } });
            var document = new geDocument();
            document.Features.Add(field);
            document.Features.Add(operationsFolder);
            string path = Path.Combine(folder, fileName);
            File.WriteAllBytes(path, new geKML(document).ToKML());
            return path;
        }

        public void Dispose()
        {
            // The timer goes first so no tick touches a disposed window; then the variable is
            // cleared and Home is removed recursively.
            timer.Dispose();
            Window?.Dispose();
            Environment.SetEnvironmentVariable(MivatixEnvironment.HOME_VARIABLE, null);
            Directory.Delete(Home, true);
        }
    }
}
