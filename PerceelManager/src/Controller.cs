/*
 * Moves field data between the PC data folder and a removable stick. It lists KML field files and
 * copies, merges or deletes them together with their task, overlap and coverage side files. It
 * also imports other guidance and boundary formats into KML and exports selected fields as
 * shapefiles and other folder layouts. KmlFields and UsbFolder are only ever set from outside;
 * GetKMLFiles or GetImportFiles fills the lists, UpdateKMLFile and UpdateKMLOperation toggle
 * Selected, and a Process method then walks the selection on a BackgroundWorker, reporting
 * progress per item. SetSourceAndTargetFolder must run first, because copy, merge and delete steps
 * rewrite paths by replacing SourceFolder with TargetFolder. Dialogs run on the UI thread through
 * the form given to SetUiReference, and every step is written to a diagnostics log.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using PerceelManager2009.Classes;
using PerceelManager2009.Forms;
using Mivatix.Common;
using Mivatix.Crs;
using Mivatix.Shp;
using Point = Mivatix.Shp.Point;

namespace PerceelManager2009
{
    /// <summary>
    /// Static members (culture, resource manager, dialogResult, ApplyToAll and the layout flag) are
    /// shared by every instance. Constructing a second Controller therefore replaces the culture
    /// and resource manager that GetResourceString reads for all of them.
    /// </summary>
    public class Controller
    {

        #region Fields
        #region Private static fields
        /// <summary>
        /// The field has the same name as its type. By the C# rule for such members, expressions
        /// like CultureInfo.InvariantCulture and CultureInfo.CurrentCulture in this class still
        /// bind to the static members of System.Globalization.CultureInfo, not to this field. It
        /// stays null until SetCultureInfo succeeds.
        /// </summary>
        private static CultureInfo CultureInfo;
        /// <summary>
        /// Null until the end of the constructor. While it is null, GetResourceString returns an
        /// empty string, so any message shown before that point must carry its own text rather than
        /// a resource key.
        /// </summary>
        private static ResourceManager ResourceManager;
        #endregion
        #region Private non static fields
        /// <summary>
        /// Opened in append mode by the constructor and closed only by Terminate. After Terminate,
        /// any WriteLogMessage call writes to a closed StreamWriter and throws
        /// ObjectDisposedException.
        /// </summary>
        private readonly StreamWriter log;
        /// <summary>
        /// Tried in order by DateTime.TryParseExact with the invariant culture when reading a
        /// task's "created" value in CopyTasksDataFiles and DeleteTaskData. Single-letter
        /// specifiers such as d and M accept one or two digits, and the "tt" pattern covers 12-hour
        /// clock values with an AM/PM designator.
        /// </summary>
        private readonly string[] dateTimeFormats;
        /// <summary>
        /// Static, so the last answer from any dialog survives between calls. CopyField,
        /// ImportField and DeleteField read it again for later items while ApplyToAll is set, and
        /// the value in it may have been written by a different method.
        /// </summary>
        private static DialogResult dialogResult;
        /// <summary>
        /// The target KML loaded by the merge branch of CopyField. Every Merge* method edits this
        /// document in place, and CopyField saves it back afterwards, so it must be loaded before
        /// any of them runs.
        /// </summary>
        private XmlDocument destDocument;
        /// <summary>
        /// The source KML for a merge; the Merge* methods only read from it and import its nodes
        /// into destDocument.
        /// </summary>
        private XmlDocument sourceDocument;
        /// <summary>
        /// Decides the copy direction in SetSourceAndTargetFolder and in each side-file helper: PC
        /// means PC to stick, USB means stick to PC.
        /// </summary>
        private Classes.Source currentSource;
        /// <summary>
        /// Never assigned inside this class. OverlapFolder compares folders against it as plain
        /// text to tell the stick from the PC.
        /// </summary>
        private string usbFolder;
        private TerminalWidth terminalWidth;
        private bool isTerminal;
        /// <summary>
        /// Culture name read by GetSystemLanguage. It stays null when that call throws, and
        /// SetCultureInfo then only logs the failure.
        /// </summary>
        private string language;
        /// <summary>
        /// Loaded by the constructor. The Is*Collection flags and GetImportFiles read its Import
        /// mode, ProcessShapeFiles reads Export, and SortKMLFiles reads Sort.
        /// </summary>
        private Settings mySettings;
        #endregion
        #endregion
        #region Properties
        /// <summary>
        /// Never created here. GetKMLFiles only adds to it through AddKMLFileToList, so the caller
        /// must assign a list first and clear it between scans, or fields are listed twice.
        /// </summary>
        public List<KMLField> KmlFields { get; set; }
        /// <summary>
        /// This list and the eight below are each filled by one branch of GetImportFiles; the same
        /// list object is also returned to the caller. MiniGisFiles and KwsFiles hold the same type
        /// and come from the same folder search.
        /// </summary>
        public List<SwathFile> SwathFiles { get; set; }
        public List<BoundaryFile> BoundaryFiles { get; set; }
        public List<PolylineFile> PolylineFiles { get; set; }
        public List<RavenIniFile> RavenIniFiles { get; set; }
        public List<RavenABFile> RavenABFiles { get; set; }
        public List<FendtFile> FendtFiles { get; set; }
        public List<MiniGISFile> MiniGisFiles { get; set; }
        public List<MiniGISFile> KwsFiles { get; set; }
        public List<JohnDeereGS2GS3File> JohnDeereGS2GS3Files { get; set; }
        /// <summary>
        /// Full paths of files that failed to load. GetKMLFiles and GetImportFiles create it anew
        /// only after the folder check passes, so it is null before the first successful scan and
        /// keeps its old contents when a scan is cancelled.
        /// </summary>
        public List<string> corruptedFiles
        {
            get;
            private set;

        }
        /// <summary>
        /// Setting it does not recompute SourceFolder or TargetFolder; that happens only in
        /// SetSourceAndTargetFolder.
        /// </summary>
        public Source CurrentSource
        {
            get { return currentSource; }
            set { currentSource = value; }
        }
        /// <summary>
        /// Used as a text prefix in string.Replace calls (CopyField, ProcessShapeFiles,
        /// AddExtraFieldAndTask). A field path that does not start with exactly this text is
        /// therefore not redirected.
        /// </summary>
        public string SourceFolder
        {
            get;
            set;
        }

        /// <summary>
        /// The side opposite SourceFolder. The export methods write into its parent folder rather
        /// than into it.
        /// </summary>
        public string TargetFolder
        {
            get;
            set;
        }

        public string UsbFolder
        {
            get { return usbFolder; }
            set { usbFolder = value; }
        }

        /// <summary>
        /// Reset to false at the start of ProcessKMLFiles and ProcessImportFiles, so an answer
        /// never carries over into the next batch. The apply-to-all dialogs set it from the
        /// dialog's own checkbox.
        /// </summary>
        public static bool ApplyToAll
        {
            get;
            set;
        }

        public TerminalWidth CurrentTerminalWidth
        {
            get { return terminalWidth; }
            set { terminalWidth = value; }
        }

        public bool IsTerminal
        {
            get { return isTerminal; }
            set { isTerminal = value; }
        }

        public string Language
        {
            get { return language; }
            set { language = value; }
        }

        public Settings MySettings
        {
            get { return mySettings; }
            set { mySettings = value; }
        }
        /// <summary>
        /// Major and minor always appear, and the build number is added only when it is above zero.
        /// For example Major 1, Minor 2, Build 3 gives "1.2.3", while Build 0 gives "1.2". The
        /// revision number is never shown.
        /// </summary>
        public static string Version
        {
            get
            {
                Version version = Assembly.GetExecutingAssembly().GetName().Version;

                string suffix = "";

                if (string.IsNullOrEmpty(suffix) && version.Build > 0)
                {
                    suffix = string.Concat(".", version.Build);
                }
                return string.Format("{0}.{1}{2}", version.Major, version.Minor,
                                     suffix);
            }
        }

        /// <summary>
        /// Set once by the constructor and handed to every frmMessageBox this class creates.
        /// </summary>
        public static bool UseSelvodexLayout
        {
            get;
            private set;
        }

        /// <summary>
        /// True for every scan from the PC side. From the stick it is true only when the import
        /// mode reads KML, since those files then go through the same field listing.
        /// </summary>
        public bool IsKmlCollection
        {
            get
            {
                if (CurrentSource == Source.PC)
                    return true;
                if (CurrentSource == Source.USB && mySettings.Import == ImportMode.SBGuidanceKml)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// The five modes listed here are exactly the GetImportFiles branches that fill
        /// BoundaryFiles.
        /// </summary>
        public bool IsBoundaryCollection
        {
            get
            {
                if (CurrentSource == Source.USB)
                {
                    if (mySettings.Import == ImportMode.TrimbleBoundary
                        || mySettings.Import == ImportMode.AmazoneBoundary
                        || mySettings.Import == ImportMode.ShapefileBoundary
                        || mySettings.Import == ImportMode.IsoXmlBoundary
                        || mySettings.Import == ImportMode.BundesKataster)
                        return true;
                    return false;
                }
                return false;
            }
        }

        /// <summary>
        /// This flag and each one below it are true only for a stick source combined with one
        /// single import mode, matching the GetImportFiles branch that fills the list of the same
        /// kind.
        /// </summary>
        public bool IsSwathCollection
        {
            get
            {
                if (CurrentSource == Source.USB && mySettings.Import == ImportMode.TrimbleSwaths)
                    return true;
                return false;
            }
        }

        public bool IsPolylineCollection
        {
            get
            {
                if (CurrentSource == Source.USB && mySettings.Import == ImportMode.GuidanceLines)
                    return true;
                return false;
            }
        }

        public bool IsRavenIniCollection
        {
            get
            {
                if (CurrentSource == Source.USB && mySettings.Import == ImportMode.RavenIniFile)
                    return true;
                return false;
            }
        }

        public bool IsJohnDeerGS2GS3Collection
        {
            get
            {
                if (CurrentSource == Source.USB && mySettings.Import == ImportMode.JohnDeereGS2GS3)
                    return true;
                return false;
            }
        }

        public bool IsRavenABCollection
        {
            get
            {
                if (CurrentSource == Source.USB && mySettings.Import == ImportMode.RavenABFile)
                    return true;
                return false;
            }
        }

        public bool IsFendtVarioGuide
        {
            get
            {
                if (CurrentSource == Source.USB && mySettings.Import == ImportMode.FendtVarioGuide)
                    return true;
                return false;
            }
        }

        public bool IsMiniGISCollection
        {
            get
            {
                if (CurrentSource == Source.USB && mySettings.Import == ImportMode.MiniGIS)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Also read by FindMiniGisFolders, where it decides UseLongFileNames for every folder that
        /// search finds.
        /// </summary>
        public bool IsKWSCollection
        {
            get
            {
                if (CurrentSource == Source.USB && mySettings.Import == ImportMode.KWS)
                    return true;
                return false;
            }
        }
        #endregion
        /// <summary>
        /// Startup order matters: open the log, move old settings files, read the language and
        /// settings, then create the resource manager and apply the culture. A settings load
        /// failure is therefore reported with plain text, because resources are not yet available
        /// at that point.
        /// </summary>
        public Controller(bool isSelvodex)
        {
            UseSelvodexLayout = isSelvodex;
            // One common folder holds both the diagnostics log and the settings file.
            string logPath = MivatixEnvironment.GetFolderPath(MivatixEnvironment.SettingsFolder.Common);

            dateTimeFormats = new[] { "d-M-yyyy HH:mm:ss", "d/MM/yyyy HH:mm:ss", "M/d/yyyy h:mm:ss tt", 
                                      "d-MM-yyyy HH:mm:ss", "d-M-yyyy H:mm:ss", "d-MMM-yy HH:mm:ss",
                                      "dd/MM/yyyy HH:mm:ss", "dd-MMM-yy HH:mm:ss", "dd/MMM/yy HH:mm:ss",
                                      "MM/dd/yyyy h:mm:ss"};

            // The size check runs only at startup. The log can grow past MAX_LOG_SIZE during a
            // session and is removed as a whole at the next start, not trimmed.
            FileInfo logInfo = new(Path.Combine(logPath, Constants.FILE_DIAGNOSTICS));
            if (logInfo.Exists && logInfo.Length > Constants.MAX_LOG_SIZE)
                logInfo.Delete();
            // Append mode keeps earlier sessions. AutoFlush writes each line at once, so the log
            // is complete up to the last call even if the process ends abruptly.
            log = new StreamWriter(logInfo.FullName, true)
            {
                AutoFlush = true
            };

            WriteLogMessage("----Application startup----");
            WriteLogMessage(string.Format("SBGuidance Perceel Manager {0}", Version));
            
            string settingsPath = Path.Combine(Application.StartupPath, Constants.FILE_SETTINGS);
            // A settings file beside the executable is taken as old-layout data. It is copied into
            // the common folder, overwriting any copy already there, and then deleted so this
            // branch runs only once.
            if (File.Exists(settingsPath))
            {
                /* Upgrade from NGC to MIVATIX4 settings */
                WriteLogMessage("Upgrade to SBGuidance 4 data structure");

                WriteLogMessage("Target location is " + logPath);

                string target = Path.Combine(logPath, Constants.FILE_SETTINGS);
                File.Copy(settingsPath, target, true);
                File.Delete(settingsPath);
                
                WriteLogMessage("Move settings.xml");

                // The variable is reused for the old diagnostics file beside the executable, which
                // is removed rather than moved.
                settingsPath = Path.Combine(Application.StartupPath, Constants.FILE_DIAGNOSTICS);
                if (File.Exists(settingsPath))
                    File.Delete(settingsPath);
                
                WriteLogMessage("Delete pm.log");
            }

            // Both calls share one try block. An exception from GetSystemLanguage, for example a
            // loader.xml that is not well-formed, also leads to the catch path and leaves Language
            // null.
            try
            {
                Language = GetSystemLanguage();
                MySettings = new Settings(Path.Combine(logPath, Constants.FILE_SETTINGS));
            }
            catch (Exception ex)
            {
                string message =  string.Format("Error loading settings file: {0}", ex.Message);
                WriteLogMessage(message);
                new frmMessageBox(message, false, UseSelvodexLayout).ShowDialog(); // before the main window and the resources
                File.Delete(Path.Combine(logPath, Constants.FILE_SETTINGS)); // made again with the default settings
                MySettings = new Settings(Path.Combine(logPath, Constants.FILE_SETTINGS));
            }

            // The base name must match the embedded resource set. Until this line runs,
            // GetResourceString returns "" for every key.
            ResourceManager = new ResourceManager("PerceelManager2009.Resources.AssemblyResources", Assembly.GetExecutingAssembly());
            // Runs after the resource manager exists, so the culture applies to every lookup from
            // here on.
            SetCultureInfo();
        }

        /// <summary>
        /// Closes the log before exiting the application. Anything that logs after this call
        /// throws, so it must be the last call on the controller.
        /// </summary>
        public void Terminate()
        {
            WriteLogMessage("End of session");
            log.Close();
            Application.Exit();
        }

        /// <summary>
        /// The cast throws InvalidCastException for any form other than frmMain. It must be called
        /// before any ShowUserMessage variant runs, because those dereference mainForm.
        /// </summary>
        public void SetUiReference(Form form)
        {
            mainForm = (frmMain)form;
        }

        /// <summary>
        /// new CultureInfo throws CultureNotFoundException for a name the platform does not know.
        /// When Language is null, the static field keeps its previous value, and
        /// ResourceManager.GetString with a null culture falls back to the current UI culture.
        /// </summary>
        public void SetCultureInfo()
        {
            if (Language != null)
            {
                CultureInfo = new CultureInfo(Language);
                WriteLogMessage(string.Format("Applying localization: {0}", Language));
            }
            else
            {
                WriteLogMessage("Failed to load localization");
            }
        }

        /// <summary>
        /// Only acts in terminal mode. The form is made borderless and sized to the bounds of the
        /// screen it is on.
        /// </summary>
        public void EnterFullScreen(Form form)
        {
            if (IsTerminal)
            {
                WriteLogMessage("Going into terminal mode");
                form.FormBorderStyle = FormBorderStyle.None;
                form.Location = new System.Drawing.Point(0, 0);
                form.Size = new Size(Screen.GetBounds(form).Width, Screen.GetBounds(form).Height);
                // ModifierKeys is compared for equality, so the cursor stays visible only when
                // Control alone is held, not Control with Shift.
                if (Control.ModifierKeys != Keys.Control)
                    Cursor.Hide();
            }
        }

        /// <summary>
        /// Exits the application in both modes but does not close the log, unlike Terminate.
        /// </summary>
        public void LeaveFullScreen(Form form)
        {
            if (IsTerminal)
            {
                Cursor.Show();
            }
            Application.Exit();
        }

        /// <summary>
        /// Fills KmlFields from the source side of the current direction, then orders it by the
        /// sort setting.
        /// </summary>
        public void GetKMLFiles()
        {
            if (!SetSourceAndTargetFolder())
                return;

            corruptedFiles = new List<string>();

            DirectoryInfo directoryInfo = new(SourceFolder);
            // Only the top level of SourceFolder is scanned, unlike the import search, which walks
            // subfolders.
            foreach (FileInfo fileInfo in directoryInfo.GetFiles("*.kml"))
                AddKMLFileToList(fileInfo);

            SortKMLFiles();
        }

        /// <summary>
        /// Derives both folders from currentSource and checks that the source exists. The result
        /// tells callers whether to continue, and on false the user has already been shown the
        /// stick-not-found message.
        /// </summary>
        bool SetSourceAndTargetFolder()
        {
            // The PC-side data folder is the source when copying to the stick and the target when
            // importing from it.
            string pmDataFolder = MivatixEnvironment.GetFolderPath(MivatixEnvironment.DataFolder.Common);
            switch (currentSource)
            {
                case Source.PC:
                    SourceFolder = pmDataFolder;
                    TargetFolder = UsbFolder;
                    break;

                case Source.USB:
                    SourceFolder = UsbFolder;
                    TargetFolder = pmDataFolder;
                    break;
            }

            bool cancel = false;
            // Only SourceFolder is checked. A null or missing source cancels, and the same
            // stick-not-found message is used even when the source is the PC folder.
            if (SourceFolder != null)
            {
                if (!Directory.Exists(SourceFolder))
                {
                    WriteLogMessage(string.Format("Directory {0} not found.", SourceFolder));
                    cancel = true;
                }
            }
            else
                cancel = true;

            if (cancel)
            {
                WriteLogMessage(GetResourceString("msgUSBNotFound"));
                ShowUserMessage("msgUSBNotFound", MessageBoxButtons.OK);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Forces the stick as source, so the folders point from stick to PC. It returns the list
        /// it also stores in the matching property, or null when the folder check fails or the mode
        /// has no branch here.
        /// </summary>
        public System.Collections.IList GetImportFiles()
        {
            CurrentSource = Source.USB;
            if (!SetSourceAndTargetFolder())
                return null;

            corruptedFiles = new List<string>();

            switch (MySettings.Import)
            {
                case ImportMode.ShapefileBoundary:
                    // Every .shp file anywhere on the stick is offered; the boundary class decides
                    // later, in ImportFile, whether its content is valid.
                    return BoundaryFiles = FindImportFiles<BoundaryFile>("*.shp", f => new[] { new ShapefileBoundary { MyFileInfo = f } });
                case ImportMode.AmazoneBoundary:
                    return BoundaryFiles = FindImportFiles<BoundaryFile>("*.shp", f => new[] { new AmazoneBoundary { MyFileInfo = f } });
                case ImportMode.TrimbleBoundary:
                    // An exact file name still matches in every subfolder, so one stick can yield
                    // several boundaries.
                    return BoundaryFiles = FindImportFiles<BoundaryFile>("Boundary.shp", f => new[] { new TrimbleBoundary { MyFileInfo = f } });
                case ImportMode.IsoXmlBoundary:
                    // One entry is created per PFD element, with its A and C attributes as ID and
                    // Name. A TASKDATA.XML with no such element adds nothing and is not counted as
                    // corrupted.
                    return BoundaryFiles = FindImportFiles<BoundaryFile>("TASKDATA.XML", f => GetXmlElements(f, "PFD", "")
                        .Select(e => new IsoXmlBoundary { MyFileInfo = f, ID = e.GetAttribute("A"), Name = e.GetAttribute("C") }));
                case ImportMode.BundesKataster:
                    // One entry is created per AX_Flurstueck element in the given namespace, named
                    // by its GML id attribute. A file without such elements yields no entries.
                    return BoundaryFiles = FindImportFiles<BoundaryFile>("*.xml", f => GetXmlElements(f, "AX_Flurstueck", "http://www.adv-online.de/namespaces/adv/gid/6.0")
                        .Select(e => new KatasterFile { MyFileInfo = f, Name = e.GetAttribute("id", "http://www.opengis.net/gml/3.2") }));
                case ImportMode.TrimbleSwaths:
                    return SwathFiles = FindImportFiles("Swaths.shp", f => new[] { new SwathFile { MyFileInfo = f } });
                case ImportMode.GuidanceLines:
                    return PolylineFiles = FindImportFiles("*.shp", f => new[] { new PolylineFile { MyFileInfo = f } });
                case ImportMode.JohnDeereGS2GS3:
                    // Files with no reference lines are dropped without a log entry. Because Where
                    // is lazy, RefCount is read inside the try of FindImportFiles, so an exception
                    // there marks the file as corrupted.
                    return JohnDeereGS2GS3Files = FindImportFiles("*.xml", f => new[] { new JohnDeereGS2GS3File { MyFileInfo = f } }.Where(j => j.RefCount > 0));
                case ImportMode.RavenIniFile:
                    // Only .ini files that report an AB line are kept; the same lazy-evaluation
                    // rule as above applies to IsABLine.
                    return RavenIniFiles = FindImportFiles("*.ini", f => new[] { new RavenIniFile { MyFileInfo = f } }.Where(r => r.IsABLine));
                case ImportMode.RavenABFile:
                    return RavenABFiles = FindImportFiles("*.ab", f => new[] { new RavenABFile { MyFileInfo = f } });
                case ImportMode.FendtVarioGuide:
                    // One zip can yield several entries, one per KML inside it.
                    return FendtFiles = FindImportFiles("*.zip", ExtractFendtFiles);
                case ImportMode.MiniGIS:
                    // Both modes use the same folder search; the mode only changes Creator and
                    // UseLongFileNames in each entry.
                    return MiniGisFiles = FindMiniGisFolders();
                case ImportMode.KWS:
                    return KwsFiles = FindMiniGisFolders();
            }
            // Reached for import modes that read KML, which go through GetKMLFiles instead.
            return null;
        }

        // Each folder that holds LineFeature.shp and AreaFeature.shp; KWS saves by the long file names
        List<MiniGISFile> FindMiniGisFolders()
        {
            // One entry per folder holding LineFeature.shp, and only if AreaFeature.shp sits in
            // the same folder. Creator records the import mode name as text.
            return FindImportFiles("LineFeature.shp", f => new[] { new MiniGISFile { Folder = f.DirectoryName, Creator = MySettings.Import.ToString(), UseLongFileNames = IsKWSCollection } }
                .Where(m => File.Exists(Path.Combine(m.Folder, "AreaFeature.shp"))));
        }

        // Files of the pattern on the stick (the parent of the USB folder) and its subfolders
        List<T> FindImportFiles<T>(string pattern, Func<FileInfo, IEnumerable<T>> create)
        {
            List<T> files = new();
            foreach (FileInfo fileInfo in GetFiles(Directory.GetParent(SourceFolder), pattern))
            {
                try
                {
                    // AddRange enumerates the factory's sequence inside the try. Lazy failures,
                    // such as a parse error inside a Select, are therefore recorded per file
                    // instead of ending the whole scan.
                    files.AddRange(create(fileInfo));
                }
                catch (Exception ex)
                {
                    corruptedFiles.Add(fileInfo.FullName);
                    WriteLogMessage(string.Format("Failed to load {0} ({1})", fileInfo.Name, ex.Message));
                }
            }
            return files;
        }

        // The files of the pattern in the folder and its subfolders; a folder that may not be read (a stick's System Volume Information) is left out
        static IEnumerable<FileInfo> GetFiles(DirectoryInfo folder, string pattern)
        {
            try
            {
                // ToList forces the recursion to run inside the try. A lazy sequence would throw
                // outside the catch, when the caller enumerates it. An unreadable subfolder drops
                // only that subtree, because the recursive call has its own catch.
                return folder.GetFiles(pattern).Concat(folder.GetDirectories().SelectMany(f => GetFiles(f, pattern))).ToList();
            }
            catch (UnauthorizedAccessException)
            {
                return Enumerable.Empty<FileInfo>();
            }
        }

        /// <summary>
        /// The document is loaded fully before the elements are returned, so a file that fails to
        /// parse throws here, inside the caller's try. The XmlResolver is cleared so external
        /// resources named in the file are not fetched.
        /// </summary>
        static IEnumerable<XmlElement> GetXmlElements(FileInfo fileInfo, string localName, string namespaceUri)
        {
            XmlDocument xmlDocument = new() { XmlResolver = null };
            xmlDocument.Load(fileInfo.FullName);
            return xmlDocument.GetElementsByTagName(localName, namespaceUri).Cast<XmlElement>();
        }

        // Each .kml in the zip is extracted to a work folder
        static IEnumerable<FendtFile> ExtractFendtFiles(FileInfo zipFile)
        {
            // The work folder is named after the zip, so fields.zip extracts to
            // %TEMP%\PerceelManager\fields, and two zips with the same name share one folder.
            string workFolder = Path.Combine(Path.GetTempPath(), "PerceelManager", Path.GetFileNameWithoutExtension(zipFile.Name));
            Directory.CreateDirectory(workFolder);
            List<FendtFile> files = new();
            using (ZipArchive archive = ZipFile.OpenRead(zipFile.FullName))
            {
                // Directory entries have an empty Name and fail the extension test. Matching
                // ignores case, so ".KML" entries are taken too.
                foreach (ZipArchiveEntry entry in archive.Entries.Where(e => e.Name.EndsWith(".kml", StringComparison.OrdinalIgnoreCase)))
                {
                    string path = Path.Combine(workFolder, entry.Name);
                    // Overwrite is on, so a later scan replaces earlier extracts. Two entries with
                    // the same name from different archive folders end in one file, and the last
                    // one extracted is kept.
                    entry.ExtractToFile(path, true);
                    files.Add(new FendtFile { MyFileInfo = new FileInfo(path) });
                }
            }
            return files;
        }

        /// <summary>
        /// The user sees only the generic message. The details go to the log, and only one level of
        /// inner exception is written.
        /// </summary>
        public void ErrorHandler(Exception ex)
        {
            ShowUserMessage("msgError", MessageBoxButtons.OK);
            WriteLogMessage(ex.Message);
            if (ex.InnerException != null)
                WriteLogMessage(ex.InnerException.Message);
        }

        /// <summary>
        /// Each line starts with the local time in 24-hour form, followed by two spaces and the
        /// message.
        /// </summary>
        public void WriteLogMessage(string message)
        {
            string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string logMessage = string.Format("{0}  {1}", time, message);
            log.WriteLine(logMessage);
        }

        /// <summary>
        /// Returns false only when the user declines the delete confirmation; otherwise every
        /// selected field is handled and true is returned.
        /// </summary>
        public bool ProcessKMLFiles(System.ComponentModel.BackgroundWorker worker, ProcessAction processAction)
        {
            WriteLogMessage("Processing KML files...");
            WriteLogMessage(string.Format("Process action is {0}", processAction));
            if (processAction == ProcessAction.Delete)
            {
                // Confirm in advanced when deleting
                DialogResult msgResult = ShowUserMessage("msgConfirmDelete", MessageBoxButtons.OKCancel);
                if (msgResult != DialogResult.OK)
                {
                    return false;
                }
            }
            // The selection is taken once up front, so changes to Selected during the run do not
            // affect this batch.
            List<KMLField> selection = KmlFields.FindAll(IsSelected);
            int count = 0;
            ApplyToAll = false;
            foreach (KMLField field in selection)
            {
                switch (processAction)
                {
                    case ProcessAction.Copy:
                        CopyField(field);
                        break;
                    case ProcessAction.Delete:
                        DeleteField(field);
                        break;
                }
                count++;
                // Progress counts every field handled; field 3 of 4 gives 3/4 = 0.75 and reports
                // 75.
                float percent = (float)count / selection.Count;
                worker.ReportProgress((int)(percent * 100));
            }
            // Only a copy ends with a finish message; deletes end silently.
            if (processAction == ProcessAction.Copy)
            {
                ShowUserMessage("msgCopyFinished", MessageBoxButtons.OK);
            }
            return true;
        }

        /// <summary>
        /// The selection holds objects from the lists built by GetImportFiles. Unknown types are
        /// skipped through ImportFile's false result, and the finish message appears only if at
        /// least one file was written.
        /// </summary>
        public bool ProcessImportFiles(System.ComponentModel.BackgroundWorker worker, System.Collections.IList selection)
        {
            WriteLogMessage("Processing import files...");
            int count = 0;
            int written = 0;
            ApplyToAll = false;
            foreach (object file in selection)
            {
                if (ImportFile(file))
                    written++;
                count++;
                float percent = (float)count / selection.Count;
                worker.ReportProgress((int)(percent * 100));
            }
            if (written > 0)
            {
                ShowUserMessage("msgCopyFinished", MessageBoxButtons.OK);
            }
            return true;
        }

        // Parses the file and writes it as KML into TargetFolder; one its own code finds invalid is skipped
        bool ImportFile(object file)
        {
            // Dispatch is by runtime type; every boundary subtype, including the cadastral
            // entries, goes through the BoundaryFile case. Three of the kinds are converted
            // without a parse call here, and MiniGISFile converts without a target folder.
            switch (file)
            {
                case BoundaryFile boundary:
                    boundary.ParseInfo();
                    boundary.ParseData();
                    // Validity is read only after both parse steps have run; an invalid boundary
                    // is logged by name and counts as not written.
                    return boundary.ValidBoundary ? boundary.ConvertToKmlFile(this, TargetFolder) : SkipImportFile(boundary.Name);
                case SwathFile swath:
                    swath.ParseDbfFile();
                    swath.ParseShpFile();
                    return swath.ValidSwath ? swath.ConvertToKmlFile(this, TargetFolder) : SkipImportFile(swath.Name);
                case PolylineFile polyline:
                    polyline.ParseInfo();
                    polyline.ParseData();
                    // A null Polylines after parsing counts as invalid.
                    return polyline.Polylines != null ? polyline.ConvertToKmlFile(this, TargetFolder) : SkipImportFile(polyline.Name);
                case RavenIniFile ravenIni:
                    return ravenIni.ConvertToKmlFile(this, TargetFolder);
                case RavenABFile ravenAB:
                    ravenAB.ParseData();
                    return ravenAB.Coords != null ? ravenAB.ToKmlFile(this, TargetFolder) : SkipImportFile(ravenAB.JobName);
                case FendtFile fendt:
                    fendt.ParseData();
                    return fendt.ConvertToKmlFile(this, TargetFolder);
                case JohnDeereGS2GS3File johnDeere:
                    return johnDeere.ConvertToKmlFile(this, TargetFolder);
                case MiniGISFile miniGis:
                    return miniGis.ConvertToKmlFile();
            }
            return false;
        }

        /// <summary>
        /// Always returns false, so a skipped file is not counted as written in ProcessImportFiles.
        /// </summary>
        bool SkipImportFile(string name)
        {
            WriteLogMessage(string.Format("Skipped invalid file: {0}", name));
            return false;
        }
        
        
        
        
        /// <summary>
        /// Parses one field KML into a KMLField with its operations and adds it to KmlFields. A
        /// file that fails to load is recorded as corrupted, and one without folders is only
        /// logged.
        /// </summary>
        void AddKMLFileToList(FileInfo fileInfo)
        {
            // Skip field0.kml
            if (fileInfo.Name.Equals("field0.kml"))
                return;
            
            // The path rebuilt here is the same as fileInfo.FullName; it becomes the field's Path,
            // which later copy and delete steps use.
            string path = Path.Combine(fileInfo.DirectoryName, fileInfo.Name);
            XmlDocument xmlDocument = new() { XmlResolver = null };
            try
            {
                // Only load errors are caught. A missing name, snippet, creator or timestamp node
                // later in this method throws out of GetKMLFiles.
                xmlDocument.Load(path);
            }
            catch (Exception ex)
            {
                corruptedFiles.Add(path);
                WriteLogMessage(string.Format("Failed to load {0} ({1})", fileInfo.Name, ex.Message));
                return;
            }

            KMLField kmlField = new()
            {
                Guid = Guid.NewGuid()
            };

            // The XPath uses unprefixed names, which match only elements without a namespace. A
            // KML whose elements carry a namespace therefore lists zero folders and is logged as
            // having no data rather than being marked corrupted.
            XmlNodeList nodes = xmlDocument.SelectNodes("kml/Document/Folder");
            if (nodes.Count == 0)
            {
                WriteLogMessage(string.Format("No or invalid data in: {0}", fileInfo.Name));
                return;
            }
            foreach (XmlNode folderNode in nodes)
            {
                // Folder names are lowercased before matching, so "Field" and "field" are treated
                // alike. Folders with any other name are ignored.
                switch (folderNode.SelectSingleNode("name").InnerText.ToLower())
                {
                    case "field":
                        kmlField.Name = folderNode.SelectSingleNode("snippet").InnerText;
                        kmlField.Path = path;
                        kmlField.Creator = folderNode.SelectSingleNode("creator").InnerText;
                        string tmpDate = folderNode.SelectSingleNode("TimeStamp/when").InnerText;
                        // Two timestamp spellings are normalised before parsing: a trailing
                        // "Z00:00" becomes "Z", and "Z-" followed by an offset keeps only the
                        // offset. DateTime.Parse then uses the current culture.
                        tmpDate = tmpDate.Replace("Z00:00", "Z");
                        tmpDate = tmpDate.Replace("Z-", "-");
                        kmlField.CreationDate = DateTime.Parse(tmpDate);
                        kmlField.Visible = true;
                        // Every placemark in the field folder except one is counted as a reference
                        // line.
                        kmlField.RefLineCount = folderNode.SelectNodes("Placemark").Count - 1;
                        XmlNode areaProperty = folderNode.SelectSingleNode("Property[@name='area']");
                        if (areaProperty != null)
                        {
                            // The area is parsed with the invariant culture. A value above 1000 is
                            // taken as square metres and converted, so 2.5 stays 2.5 while 25000
                            // is multiplied by M_SQR_TO_HA.
                            kmlField.Area = float.Parse(areaProperty.InnerText, CultureInfo.InvariantCulture);
                            // Check if it is Ha, if not, convert to Ha.
                            if (kmlField.Area > 1000)
                                kmlField.Area = kmlField.Area * Constants.M_SQR_TO_HA;
                        }                            
                        break;
                    case "operations":
                        foreach (XmlNode operationNode in folderNode.SelectNodes("Operation"))
                        {
                            // The list is created on the first operation, so fields without
                            // operations keep null, which CopyField, DeleteField and
                            // MergeOperations test for.
                            if (kmlField.Operations == null)
                                kmlField.Operations = new List<KMLOperation>();
                            KMLOperation operation = new()
                            {
                                ParentGuid = kmlField.Guid,
                                Guid = Guid.NewGuid()
                            };
                            // Id is read only when the element has attributes; otherwise the
                            // operation keeps the default Id.
                            if (operationNode.Attributes.Count > 0)
                            {
                                operation.Id = Convert.ToInt32(operationNode.Attributes["id"].InnerText);
                            }
                            // A missing name or creator becomes "unknown". A missing timestamp or
                            // operationMode is not guarded and throws.
                            operation.Name = operationNode.SelectSingleNode("name") != null ? operationNode.SelectSingleNode("name").InnerText : "unknown";
                            operation.Creator = operationNode.SelectSingleNode("creator") != null ? operationNode.SelectSingleNode("creator").InnerText : "unknown";
                            string opDate = operationNode.SelectSingleNode("TimeStamp/when").InnerText;
                            opDate = opDate.Replace("Z00:00", "Z");
                            opDate = opDate.Replace("Z-", "-");
                            operation.CreationDate = DateTime.Parse(opDate);
                            operation.Type = Convert.ToInt32(operationNode.SelectSingleNode("operationMode").InnerText);
                            operation.Visible = true;
                            kmlField.Operations.Add(operation);
                        }
                        break;
                }
            }
            // The field is added after all folders are read, even if no "field" folder was found,
            // in which case Name and Path stay unset.
            KmlFields.Add(kmlField);
        }

        Forms.frmMain mainForm;
        /// <summary>
        /// The key is resolved through GetResourceString, and an unknown key comes back unchanged.
        /// That is why callers can also pass text they have already formatted. The answer is
        /// logged.
        /// </summary>
        DialogResult ShowUserMessage(string message, MessageBoxButtons buttons)
        {
            // The result starts as No and keeps that value if the delegate has not run by the time
            // it is returned.
            var result = DialogResult.No;
            bool showCancel = buttons == MessageBoxButtons.OKCancel;

            WriteLogMessage("Show message: " + GetResourceString(message));
            // The dialog is built and shown inside the delegate handed to the main form, so it is
            // created on the UI thread even when this method is called from a BackgroundWorker.
            mainForm.DoOnUIThread(delegate
            {
                frmMessageBox frmMessageBox = new(GetResourceString(message), showCancel, UseSelvodexLayout);
                result = frmMessageBox.ShowDialog();
            });
            WriteLogMessage("Answer: " + result);

            return result;
        }

        /// <summary>
        /// Shows the message as given, without a lookup, next to an apply-to-all checkbox. The
        /// checkbox state is copied into the static ApplyToAll, which DeleteField reads for the
        /// rest of the batch.
        /// </summary>
        DialogResult ShowUserMessageApplyToAll(string message, MessageBoxButtons buttons)
        {
            var result = DialogResult.No;
            bool showCancel = buttons == MessageBoxButtons.OKCancel;

            WriteLogMessage("Show message: " + GetResourceString(message));
            mainForm.DoOnUIThread(delegate
            {
                frmMessageBox frmMessageBox = new(message, showCancel, UseSelvodexLayout, GetResourceString("msgApplyToAll"));
                result = frmMessageBox.ShowDialog();
                ApplyToAll = frmMessageBox.ApplyToAll;
            });
            WriteLogMessage("Answer: " + result);
            WriteLogMessage("Apply to all: " + ApplyToAll);

            return result;
        }

        /// <summary>
        /// Shows three labelled buttons whose labels are resource keys, plus the apply-to-all
        /// checkbox. Unlike the other two variants, it writes nothing to the log.
        /// </summary>
        DialogResult ShowUserMessageTextButtons(string message, string button1, string button2, string button3)
        {
            var result = DialogResult.No;

            mainForm.DoOnUIThread(delegate
            {
                frmMessageBox frmMessageBox = new(message, false, UseSelvodexLayout, GetResourceString("msgApplyToAll"))
                {
                    TextButtons = true,
                    TextButton1Text = GetResourceString(button1),
                    TextButton2Text = GetResourceString(button2),
                    TextButton3Text = GetResourceString(button3)
                };
                result = frmMessageBox.ShowDialog();
                ApplyToAll = frmMessageBox.ApplyToAll;
            });

            return result;
        }


        /// <summary>
        /// Either copies the field and its side files to the target, or merges it into an existing
        /// target KML. The choice comes from the target's existence and the user's answer.
        /// </summary>
        void CopyField(KMLField kmlField)
        {
            // The target is found by replacing SourceFolder in the path: with SourceFolder
            // E:\fields, TargetFolder C:\data and path E:\fields\north.kml, the result is
            // C:\data\north.kml.
            string newFilePath = kmlField.Path.Replace(SourceFolder, TargetFolder);
            
            if (!File.Exists(newFilePath))
            {
                dialogResult = DialogResult.OK; // if file doesn't exist, just copy anyway!
            }
            else
            {
                // While ApplyToAll is set, no question is asked and the switch reuses whatever
                // value dialogResult already holds.
                if (!ApplyToAll)
                {
                    string message = string.Format("'{0}' {1}", kmlField.Name, GetResourceString("msgFileExists"));
                    dialogResult = ShowUserMessageTextButtons(message, "msgOverwrite", "msgMerge", "msgCancel");
                }
            }
            // OK means overwrite and copy, and Cancel means merge. Any other answer copies and
            // merges nothing for this field.
            switch (dialogResult)
            {
                case DialogResult.OK:
                    CopyField(kmlField, newFilePath);
                    // The field KML is written first, then task data, overlap and coverage files,
                    // each of which reads the source field file again for its own node.
                    CopyTasksDataFiles(kmlField);
                    CopyOverlapFile(kmlField);
                    CopyCoverageFile(kmlField);
                    break;

                case DialogResult.Cancel:
                    // Both documents are reloaded from disk for each merge, and the Merge* methods
                    // read them through the fields.
                    destDocument = new XmlDocument { XmlResolver = null };
                    destDocument.Load(newFilePath);

                    sourceDocument = new XmlDocument { XmlResolver = null };
                    sourceDocument.Load(kmlField.Path);

                    // Check if lastmodified date is equal in both files in order to merge
                    KMLField destKmlField = new()
                    {
                        Guid = Guid.NewGuid()
                    };
                    // The first folder's timestamp in the target is compared with the source's
                    // CreationDate from the listing. A merge happens only when both are equal.
                    string tmpDate = destDocument.SelectSingleNode("kml/Document/Folder/TimeStamp/when").InnerText;
                    tmpDate = tmpDate.Replace("Z00:00", "Z");
                    tmpDate = tmpDate.Replace("Z-", "-");
                    destKmlField.CreationDate = DateTime.Parse(tmpDate);
                    if (destKmlField.CreationDate == kmlField.CreationDate) // Yes, proceed!
                    {
                        WriteLogMessage(string.Format("Start merge: {0}", newFilePath));
                        // The sections are merged in a fixed order. MergeTask also copies task
                        // data files, and MergeOverlap also copies the overlap file.
                        MergeField();
                        MergePoints();
                        MergeLines();
                        MergeTask();
                        MergeOperations(kmlField);
                        MergeHeightMap();
                        MergeOverlap();
                        WriteLogMessage("Merge done.");
                    }
                    else // Lastmodified dates are not equal, add an extra field.
                    {
                        // With differing timestamps, the source is saved beside the target under a
                        // numbered name instead of being merged.
                        AddExtraFieldAndTask(kmlField.Path, newFilePath);
                    }
                    // The target is rewritten in both branches. After AddExtraFieldAndTask it
                    // receives its own unchanged content, serialised again.
                    destDocument.Save(newFilePath);
                    break;
            }
        }

        /// <summary>
        /// Called with a full target path, it returns how to write over an existing file. It
        /// follows the same shared dialogResult and ApplyToAll rules as CopyField, and here the
        /// second button's Cancel result means keep a copy.
        /// </summary>
        public ImportOption ImportField(string name)
        {
            if (!File.Exists(name))
            {
                dialogResult = DialogResult.OK; // if file doesn't exist, just copy anyway!
            }
            else
            {
                if (!ApplyToAll)
                {
                    string message = string.Format("'{0}' {1}", name, GetResourceString("msgFileExists"));
                    dialogResult = ShowUserMessageTextButtons(message, "msgOverwrite", "msgCopy", "msgCancel");
                }
            }
            switch (dialogResult)
            {
                case DialogResult.OK:
                    return ImportOption.Overwrite;
                case DialogResult.Cancel:
                    return ImportOption.Copy;
                default:
                    return ImportOption.Abort;
            }

        }

        public bool ProcessShapeFiles(System.ComponentModel.BackgroundWorker worker)
        {
            // Shapefile exports go under the stick folder itself, in a subfolder per geometry
            // kind.
            string shapePath = Path.Combine(UsbFolder, "shapefiles");
            // Other export modes leave shapePath at the shapefiles root, and the inner switch
            // below then writes nothing.
            switch (MySettings.Export)
            {
                case ExportMode.ShapefilePoints:
                    shapePath = Path.Combine(shapePath, "points");
                    break;
                case ExportMode.ShapefilePolygon:
                    shapePath = Path.Combine(shapePath, "polygons");
                    break;
                case ExportMode.ShapefilePolylines:
                    shapePath = Path.Combine(shapePath, "polylines");
                    break;
            }

            if (!Directory.Exists(shapePath))
                Directory.CreateDirectory(shapePath);

            List<KMLField> selection = KmlFields.FindAll(IsSelected);

            int count = 0;
            foreach (KMLField field in selection)
            {
                // path to kml field (input)
                FileInfo fileInfoKML = new(field.Path);
                // path to shp (target)
                FileInfo fileInfoSHP = new(field.Path.Replace(SourceFolder, shapePath));
                // With SourceFolder C:\data and shapePath E:\fields\shapefiles\polygons,
                // C:\data\north.kml becomes E:\fields\shapefiles\polygons\north.shp. Every ".kml"
                // in the full path is replaced, not only the extension.
                fileInfoSHP = new FileInfo(fileInfoSHP.FullName.Replace(fileInfoSHP.Extension, ".shp"));

                DialogResult msgResult = DialogResult.OK;
                // File already exists...
                if (File.Exists(fileInfoSHP.FullName))
                {
                    string message = string.Format("'{0}' {1}", field.Name, GetResourceString("msgFileExistsOverwrite"));
                    msgResult = ShowUserMessage(message, MessageBoxButtons.OKCancel);
                }

                // A declined overwrite skips the field without reporting progress.
                if (msgResult == DialogResult.OK) // proceed!
                {
                    switch (MySettings.Export)
                    {
                        case ExportMode.ShapefilePoints:
                            if (ProcessShapeFilePoints(fileInfoKML, fileInfoSHP))
                                count++;
                            break;
                        case ExportMode.ShapefilePolygon:
                            if (ProcessShapeFilePolygon(field, fileInfoKML, fileInfoSHP))
                                count++;
                            break;
                        case ExportMode.ShapefilePolylines:
                            if (ProcessShapeFilePolylines(fileInfoKML, fileInfoSHP))
                                count++;
                            break;
                    }
                    // Progress is based on successful exports, not on fields handled, so failed
                    // fields hold the bar back.
                    float percent = (float)count / selection.Count;
                    worker.ReportProgress((int)(percent * 100));
                }
            }
            if (count > 0)
            {
                ShowUserMessage("msgCopyFinished", MessageBoxButtons.OK);
            }
            
            return true;
        }

        /// <summary>
        /// Joins the field's reference lines into one closed ring and writes it as a single polygon
        /// with one dBase record. A gap between lines, an open ring or a self-crossing ring shows a
        /// message and writes nothing.
        /// </summary>
        bool ProcessShapeFilePolygon(KMLField kmlField, FileSystemInfo fileInfoKML, FileInfo fileInfoSHP)
        {
            ShapeFile shapeFile = new();
            DbaseFile dbaseFile = new();

            // Coordinates are parsed in the current culture after "." is swapped for its decimal
            // separator. "5.25" therefore reads as 5.25 in both dot and comma cultures.
            NumberFormatInfo numFormat = CultureInfo.CurrentCulture.NumberFormat;
            ASCIIEncoding ascEncoding = new();

            int p = 0;
            XmlDocument doc = new() { XmlResolver = null };
            
            doc.Load(fileInfoKML.FullName);

            // The record length is 1 flag byte plus 4 + 100 + 9, which gives 114.
            dbaseFile.Fields = new DbaseFile.FieldDescriptor[3];
            dbaseFile.Fields[0] = new DbaseFile.FieldDescriptor("ZoneType", "N", 4, 0);
            dbaseFile.Fields[1] = new DbaseFile.FieldDescriptor("Name", "C", 100, 0);
            dbaseFile.Fields[2] = new DbaseFile.FieldDescriptor("Area", "N", 9, 3);

            int recordlen = 1;
            for (int i = 0; i < dbaseFile.Fields.Length; i++)
            {
                recordlen += dbaseFile.Fields[i].FieldLength;
            }

            // Only placemarks in the folder named "field" are read, and only those whose name
            // contains "reference line", ignoring case.
            XmlNodeList nl = doc.SelectNodes("kml/Document/Folder[name='field']/Placemark");
            if (nl != null)
            {
                int count = 0;
                foreach (XmlNode node in nl)
                {
                    if (node["name"] != null && node["name"].InnerText.ToLower().IndexOf("reference line") > -1)
                    {
                        XmlNode cdata = node.SelectSingleNode("LineString/coordinates");
                        if (cdata != null)
                            count += cdata.InnerText.Trim().Split(' ').Length;
                    }
                }

                string[] point = new string[count];
                foreach (XmlNode node in nl)
                {
                    if (node["name"] != null && node["name"].InnerText.ToLower().IndexOf("reference line") > -1)
                    {
                        XmlNode cdata = node.SelectSingleNode("LineString/coordinates");
                        if (cdata != null)
                        {
                            string[] points = cdata.InnerText.Trim().Split(' ');
                            // Each later line must start exactly where the previous one ended,
                            // compared as coordinate text. A mismatch stops the export before any
                            // file is written.
                            if (p > 0 && points[0] != point[p - 1])
                            {
                                string message = string.Format("'{0}'\r\n{1}", kmlField.Name,
                                                               GetResourceString("msgPolylinesNotConnecting"));
                                ShowUserMessage(message, MessageBoxButtons.OK);
                                return false;
                            }

                            // copy to array of (string) records
                            int s = 0;
                            foreach (string t in points)
                            {
                                
                                // The first point of every line after the first is dropped because
                                // it repeats the previous end. Lines "1,1 2,2 3,3" and "3,3 4,4
                                // 1,1" give 1,1 2,2 3,3 4,4 1,1, so p = 5.
                                bool skip = p > 0 && s == 0;
                                if (!skip)
                                {
                                    point[p] = t;
                                    p++;
                                }
                                s++;
                            }
                        }
                    }
                }

                // compare first en last
                if (p == 0 || point[0] != point[p - 1])
                {
                    // The ring is closed only if the last stored point equals the first. With no
                    // reference lines p is 0, and that case fails here too.
                    string message = string.Format("'{0}'\r\n{1}", kmlField.Name,
                                                   GetResourceString("msgShapeNotPolygon"));
                    ShowUserMessage(message, MessageBoxButtons.OK);
                    return false;
                }

                // create polygon (for shapefile)
                Polygon polygon = new Polygon
                {
                    Points = new Point[p],
                    NumParts = 1,
                    NumPoints = p,
                    Parts = new[] { 0 }
            };

                // The array was sized by the upper bound, so its unused tail entries are null and
                // skipped. Only the p filled entries become vertices.
                int m = 0;
                foreach (string t in point)
                {
                    if (t != null)
                    {
                        string[] coord;                // string (x and y as strings)
                        coord = t.Split(',');
                        polygon.Points[m] = new Point(double.Parse(coord[0].Replace(".", numFormat.NumberDecimalSeparator)),
                                                        double.Parse(coord[1].Replace(".", numFormat.NumberDecimalSeparator)));
                        m++;
                    }
                }

                // WORKAROUND: sort, clockwise (for exotic shapes)
                // SBGuidance needs polygons strictly clockwise
                if (!polygon.IsClockwise)
                    Array.Reverse(polygon.Points);

                // calculate bounding box
                polygon.Box = new double[] {2000000, 2000000, -2000000, -2000000};
                // Box is ordered minimum X, minimum Y, maximum X, maximum Y. The starting values
                // lie outside every degree coordinate, so the first vertex replaces all four. For
                // example, vertices (4,50) and (6,52) give {4, 50, 6, 52}.
                foreach (Point vertex in polygon.Points)
                {
                    // left
                    polygon.Box[0] = Math.Min(polygon.Box[0], vertex.X);
                    // bottom
                    polygon.Box[1] = Math.Min(polygon.Box[1], vertex.Y);
                    // right
                    polygon.Box[2] = Math.Max(polygon.Box[2], vertex.X);
                    // top
                    polygon.Box[3] = Math.Max(polygon.Box[3], vertex.Y);
                }

                // WORKAROUND: check for crossing (for exotic shapes)
                // SBGuidance cannot use self-intersecting polygons
                if (polygon.IsSelfintersecting)
                {
                    string message = string.Format("'{0}'\r\n{1}", kmlField.Name,
                                                   GetResourceString("msgPolygonSelfIntersecting"));
                    ShowUserMessage(message, MessageBoxButtons.OK);
                    return false;
                }

                // The shape is added only after the crossing test, so a rejected ring never
                // reaches a file.
                shapeFile.Polygons.Add(polygon);

                // dbf records
                double polygonArea;
                double polygonPerimeter;
                // The area is computed from the final, possibly reversed vertices and needs Box
                // set first. The perimeter is not used in this export.
                CalculatePolygonArea(polygon, out polygonArea, out polygonPerimeter);
                DbaseFile.Record dbaseFileRecord = new()
                                     {
                                         RecordData = new byte[recordlen]
                                     };
                // The first byte of a dBase record is its deletion flag, and a space marks the
                // record as present.
                dbaseFileRecord.RecordData[0] = 32;
                int offset = 1;
                for (int fieldIndex = 0; fieldIndex < dbaseFile.Fields.Length; fieldIndex++)
                {
                    int fieldLength = dbaseFile.Fields[fieldIndex].FieldLength;
                    string value = "";
                    switch (fieldIndex)
                    {
                        case 0:
                            // The zone type is the constant 2 for every polygon written here.
                            value = "2";
                            value = value.PadRight(fieldLength, ' ');
                            break;
                        case 1:
                            // The name comes from the first snippet anywhere in the document. It
                            // is lowercased and cut to the 100-byte field width.
                            XmlNode fieldName = doc.SelectSingleNode("kml/Document/Folder/snippet");
                            value = fieldName != null ? fieldName.InnerText.ToLower() : "";
                            if (value.Length > fieldLength) value = value.Substring(0, fieldLength);
                            value = value.PadRight(fieldLength, ' ');
                            break;
                        case 2:
                            // Formatting uses the current culture, so 12.3456 ha is written as
                            // "12.346" or "12,346" depending on the user's settings.
                            value = string.Format("{0:F3}", polygonArea);
                            value = value.PadRight(fieldLength, ' ');
                            break;
                    }
                    // Exactly fieldLength bytes are copied. Padding ensures enough bytes, and
                    // longer text is cut at the field width. ASCII encoding turns characters
                    // outside ASCII into '?'.
                    Array.Copy(ascEncoding.GetBytes(value), 0, dbaseFileRecord.RecordData, offset, fieldLength);
                    offset += fieldLength;
                }
                dbaseFile.Records.Add(dbaseFileRecord);

                // The shapefile and dBase file share the base name, so they form one set in the
                // target folder.
                shapeFile.SavePolygonFile(fileInfoSHP.DirectoryName, fileInfoSHP.Name.Replace(fileInfoSHP.Extension, ""));
                dbaseFile.Save(fileInfoSHP.DirectoryName, fileInfoSHP.Name.Replace(fileInfoSHP.Extension, ""));
                return true;
            }
            // False is returned here only when SelectNodes yields null.
            return false;
        }

        /// <summary>
        /// Writes one polyline and one dBase record per guidance placemark from any folder. It
        /// returns true even when no line qualifies, in which case empty files are written.
        /// </summary>
        static bool ProcessShapeFilePolylines(FileSystemInfo fileInfoKML, FileInfo fileInfoSHP)
        {
            ShapeFile shapeFile = new();
            DbaseFile dbaseFile = new();

            NumberFormatInfo numFormat = CultureInfo.CurrentCulture.NumberFormat;
            ASCIIEncoding ascEncoding = new();

            int id = 0;
            XmlDocument doc = new() { XmlResolver = null };
            
            doc.Load(fileInfoKML.FullName);

            // The record length is 1 + 4 + 8 + 9 + 9, which gives 31.
            dbaseFile.Fields = new DbaseFile.FieldDescriptor[4];
            dbaseFile.Fields[0] = new DbaseFile.FieldDescriptor("Id", "N", 4, 0);
            dbaseFile.Fields[1] = new DbaseFile.FieldDescriptor("Type", "C", 8, 0);
            dbaseFile.Fields[2] = new DbaseFile.FieldDescriptor("Length", "N", 9, 3);
            dbaseFile.Fields[3] = new DbaseFile.FieldDescriptor("Course", "N", 9, 3);

            int recordlen = 1;
            for (int i = 0; i < dbaseFile.Fields.Length; i++)
            {
                recordlen += dbaseFile.Fields[i].FieldLength;
            }

            XmlNodeList nl = doc.SelectNodes("kml/Document/Folder/Placemark");
            if (nl != null)
            {
                // Loop "reference lines"
                foreach (XmlNode node in nl)
                {
                    if (node["name"] == null)
                        continue;
                    var nodename = node["name"].InnerText.ToLower();
                    if (nodename.IndexOf("reference line") <= -1 && nodename.IndexOf("ab-line") <= -1 && nodename.IndexOf("guidance line") <= -1)
                        continue;
                    XmlNode cdata = node.SelectSingleNode("LineString/coordinates");
                    if (cdata == null)
                        continue;
                    // Ids count accepted lines from 1 in document order; skipped placemarks do not
                    // use up a number.
                    id++;

                    string[] points = cdata.InnerText.Trim().Split(' ');

                    // A single-part polyline sized to the coordinate count; the one part starts at
                    // vertex 0.
                    Polyline polyline = new Polyline(1, points.Length)
                    {
                        Parts = {[0] = 0}
                    };

                    int p2 = 0;
                    foreach (string point in points)
                    {
                        string[] coord;                // string (x and y as strings)
                        coord = point.Split(',');
                        polyline.Points[p2] = new Point(double.Parse(coord[0].Replace(".", numFormat.NumberDecimalSeparator)),
                                                          double.Parse(coord[1].Replace(".", numFormat.NumberDecimalSeparator)));
                        p2++;
                    }
                    // calculate bounding box
                    polyline.Box = new[] { 2000000.0, 2000000.0, -2000000.0, -2000000.0 };
                    foreach (Point point in polyline.Points)
                    {
                        // left
                        polyline.Box[0] = Math.Min(polyline.Box[0], point.X);
                        // bottom
                        polyline.Box[1] = Math.Min(polyline.Box[1], point.Y);
                        // right
                        polyline.Box[2] = Math.Max(polyline.Box[2], point.X);
                        // top
                        polyline.Box[3] = Math.Max(polyline.Box[3], point.Y);
                    }

                    shapeFile.Polylines.Add(polyline);

                    // Length and course both need the Box computed just above, because they use
                    // its centre as the projection origin.
                    double length = CalculatePolylineLength(polyline);
                    double course = CalculatePolylineCourse(polyline);

                    // dbf records
                    DbaseFile.Record dbaseFileRecord = new()
                                         {
                                             RecordData = new byte[recordlen]
                                         };
                    dbaseFileRecord.RecordData[0] = 32;
                    int offset = 1;
                    for (int fieldIndex = 0; fieldIndex < dbaseFile.Fields.Length; fieldIndex++)
                    {
                        int fieldLength = dbaseFile.Fields[fieldIndex].FieldLength;
                        string value = "";
                        switch (fieldIndex)
                        {
                            case 0:
                            {
                                value = id.ToString("0000");
                                value = value.PadRight(fieldLength, ' ');
                                break;
                            }
                            case 1:
                            {
                                // A two-vertex line is typed AB and anything longer CURVE; the
                                // course is 0 for curves.
                                value = polyline.NumPoints == 2 ? "AB" : "CURVE";
                                value = value.PadRight(fieldLength, ' ');
                                break;
                            }
                            case 2:
                            {
                                value = string.Format("{0:F3}", length);
                                value = value.PadRight(fieldLength, ' ');
                                break;
                            }
                            case 3:
                            {
                                value = string.Format("{0:F3}", course);
                                value = value.PadRight(fieldLength, ' ');
                                break;
                            }
                        }
                        Array.Copy(ascEncoding.GetBytes(value), 0, dbaseFileRecord.RecordData, offset, fieldLength);
                        offset += fieldLength;
                    }
                    dbaseFile.Records.Add(dbaseFileRecord);
                }

                // Written after the loop, so every accepted line lands in one shapefile pair.
                shapeFile.SavePolylineFile(fileInfoSHP.DirectoryName, fileInfoSHP.Name.Replace(fileInfoSHP.Extension, ""));
                dbaseFile.Save(fileInfoSHP.DirectoryName, fileInfoSHP.Name.Replace(fileInfoSHP.Extension, ""));
                return true;
            }
            return false;
        }
        /// <summary>
        /// Writes one PointM per placemark of the "points" folder, with id, name and comment as
        /// dBase fields.
        /// </summary>
        static bool ProcessShapeFilePoints(FileSystemInfo fileInfoKML, FileInfo fileInfoSHP)
        {
            ShapeFile shapeFile = new();
            DbaseFile dbaseFile = new();
            
            NumberFormatInfo numFormat = CultureInfo.CurrentCulture.NumberFormat;
            ASCIIEncoding ascEncoding = new();

            XmlDocument doc = new() { XmlResolver = null };

            doc.Load(fileInfoKML.FullName);

            // The record length is 1 + 5 + 20 + 20, which gives 46.
            dbaseFile.Fields = new DbaseFile.FieldDescriptor[3];
            dbaseFile.Fields[0] = new DbaseFile.FieldDescriptor("Id", "N", 5, 0);
            dbaseFile.Fields[1] = new DbaseFile.FieldDescriptor("Name", "C", 20, 0);
            dbaseFile.Fields[2] = new DbaseFile.FieldDescriptor("Comment", "C", 20, 0);

            int recordlen = 1;
            for (int i = 0; i < dbaseFile.Fields.Length; i++)
            {
                recordlen += dbaseFile.Fields[i].FieldLength;
            }
            
            XmlNodeList nl = doc.SelectNodes("kml/Document/Folder[name=\"points\"]/Placemark");            
            if (nl != null)
            {
                foreach (XmlNode node in nl)
                {
                    // Every point placemark must carry an integer id attribute; a missing one
                    // throws.
                    int id = Convert.ToInt32(node.Attributes["id"].Value);
                    // Points without a name element are written as "POI", and those without a
                    // description get an empty comment.
                    string name = "POI";
                    XmlNode cdata = node.SelectSingleNode("name");
                    if (cdata != null)
                        name = cdata.InnerText;
                    string comment = "";
                    cdata = node.SelectSingleNode("description");
                    if (cdata != null)
                        comment = cdata.InnerText;
                    cdata = node.SelectSingleNode("Point/coordinates");

                    // <Point><coordinates>lon,lat,0</coordinates></Point>

                    string[] point;             // array of points (coordinates)
                    // Only the first coordinate tuple is used, and it must have three
                    // comma-separated values, since the third becomes the M value.
                    point = cdata.InnerText.Trim().Split(' ');

                    string[] coord;                // string (x and y as strings)
                    coord = point[0].Split(',');

                    PointM pointM = new(double.Parse(coord[0].Replace(".", numFormat.NumberDecimalSeparator)), double.Parse(coord[1].Replace(".", numFormat.NumberDecimalSeparator)), double.Parse(coord[2].Replace(".", numFormat.NumberDecimalSeparator)));
                    shapeFile.PointMs.Add(pointM);

                    // dbf records
                    DbaseFile.Record dbaseFileRecord = new()
                                         {
                                             RecordData = new byte[recordlen]
                                         };
                    dbaseFileRecord.RecordData[0] = 32;
                    int offset = 1;
                    for (int fieldIndex = 0; fieldIndex < dbaseFile.Fields.Length; fieldIndex++)
                    {
                        int fieldLength = dbaseFile.Fields[fieldIndex].FieldLength;
                        string value = "";
                        switch (fieldIndex)
                        {
                            case 0:
                                // The id is padded to five digits, so 42 becomes "00042". Names
                                // and comments longer than 20 characters are cut by the byte copy
                                // below.
                                value = id.ToString("00000");
                                value = value.PadRight(fieldLength, ' ');
                                break;
                            case 1:
                                value = name;
                                value = value.PadRight(fieldLength, ' ');
                                break;
                            case 2:
                                value = comment;
                                value = value.PadRight(fieldLength, ' ');
                                break;
                        }
                        Array.Copy(ascEncoding.GetBytes(value), 0, dbaseFileRecord.RecordData, offset, fieldLength);
                        offset += fieldLength;
                    }
                    dbaseFile.Records.Add(dbaseFileRecord);
                }

                shapeFile.SavePointMFile(fileInfoSHP.DirectoryName, fileInfoSHP.Name.Replace(fileInfoSHP.Extension, ""));
                dbaseFile.Save(fileInfoSHP.DirectoryName, fileInfoSHP.Name.Replace(fileInfoSHP.Extension, ""));
                return true;
            }
            return false;
        }

        /// <summary>
        /// For each selected field, writes a start-point file, a swath shapefile and a boundary
        /// shapefile into a folder tree beside TargetFolder, named by export root, creator and
        /// field.
        /// </summary>
        public void ProcessFmXFiles(System.ComponentModel.BackgroundWorker worker)
        {
            // The tree is built in the parent of TargetFolder, so this relies on
            // SetSourceAndTargetFolder having set TargetFolder earlier.
            DirectoryInfo parentFolder = Directory.GetParent(TargetFolder);
            string destination = Path.Combine(parentFolder.FullName, "AgGPS");
            destination = Path.Combine(destination, "Data");
            if (!Directory.Exists(destination))
                Directory.CreateDirectory(destination);
            
            List<KMLField> selection = KmlFields.FindAll(IsSelected);

            int count = 0;
            
            foreach (KMLField field in selection)
            {
                // Creator and field names are cleaned for use as folder names, and each field gets
                // its own folder.
                string root = "MIVATIX Export";
                string creator = MivatixEnvironment.GetCleanFileName(field.Creator);
                string fieldName = MivatixEnvironment.GetCleanFileName(field.Name);
                string fieldFolder = Path.Combine(destination, root);
                fieldFolder = Path.Combine(fieldFolder, creator);
                fieldFolder = Path.Combine(fieldFolder, fieldName);
                if (!Directory.Exists(fieldFolder))
                    Directory.CreateDirectory(fieldFolder);

                XmlDocument kmlFile = new() { XmlResolver = null };
                kmlFile.Load(field.Path);

                GeneratePosFile(kmlFile, fieldFolder);
                GenerateSwathsFile(kmlFile, fieldFolder);
                GenerateBoundaryFile(kmlFile, fieldFolder);

                // The post-increment makes the k-th field report (k-1)/n, so 4 fields report 0,
                // 25, 50 and 75. Math.Min caps the value at 100.
                float percent = (float)count++ / selection.Count;
                worker.ReportProgress(Math.Min(100, (int)(percent * 100)));
            }
            if (count > 0)
            {
                ShowUserMessage("msgCopyFinished", MessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Writes an empty file whose name carries the field's start point. The point comes from
        /// the field placemark with id 0, and nothing is written when no such placemark exists.
        /// </summary>
        void GeneratePosFile(XmlDocument doc, string destination)
        {
            XmlNode start = doc.SelectSingleNode("kml/Document/Folder[name='field']/Placemark[@id=0]");
            if (start != null)
            {
                string str = start.SelectSingleNode("Point/coordinates").InnerText;
                Geodetic ltpGeodetic;
                ParseKmlCoordinate(str, out ltpGeodetic);
                // A negative height is written as 0.
                if (ltpGeodetic.Height < 0.0)
                    ltpGeodetic.Height = 0.0;
                // Invariant formatting keeps "." as the separator. Longitude and latitude get
                // seven decimals, each followed by its hemisphere, and the height is rounded to
                // whole units before the "H.pos" suffix.
                string filename = string.Format(CultureInfo.InvariantCulture, "{0:F7}{1}{2:F7}{3}{4:F0}H.pos",
                                                ltpGeodetic.Longitude, ltpGeodetic.LongitudeHemisphere.ToString(),
                                                ltpGeodetic.Latitude, ltpGeodetic.LatitudeHemisphere.ToString(),
                                                ltpGeodetic.Height);
                string target = Path.Combine(destination, filename);
                // Create and Close leave an empty file, replacing any file already there under the
                // same name.
                File.Create(target).Close();
            }
        }

        /// <summary>
        /// Writes every guidance placemark of the document as one polyline with a ten-field dBase
        /// record into a fixed "Swaths" shapefile pair.
        /// </summary>
        void GenerateSwathsFile(XmlDocument doc, string destination)
        {
            ShapeFile shapeFile = new();
            DbaseFile dbaseFile = new();

            ASCIIEncoding ascEncoding = new();

            int abSwath = 0, cSwath = 0;
            // The record length is 1 + 8 + 40 + 25 + 15 + 40 + 15 + 15 + 15 + 15 + 16, which gives
            // 205.
            dbaseFile.Fields = new DbaseFile.FieldDescriptor[10];
            dbaseFile.Fields[0] = new DbaseFile.FieldDescriptor("Date", "D", 8, 0);
            dbaseFile.Fields[1] = new DbaseFile.FieldDescriptor("Time", "C", 40, 0);
            dbaseFile.Fields[2] = new DbaseFile.FieldDescriptor("Version", "C", 25, 0);
            dbaseFile.Fields[3] = new DbaseFile.FieldDescriptor("Id", "N", 15, 0);
            dbaseFile.Fields[4] = new DbaseFile.FieldDescriptor("Name", "N", 40, 0);
            dbaseFile.Fields[5] = new DbaseFile.FieldDescriptor("Length", "N", 15, 4);
            dbaseFile.Fields[6] = new DbaseFile.FieldDescriptor("Dist1", "N", 15, 4);
            dbaseFile.Fields[7] = new DbaseFile.FieldDescriptor("Dist2", "N", 15, 4);
            dbaseFile.Fields[8] = new DbaseFile.FieldDescriptor("PrefWidth", "N", 15, 4);
            dbaseFile.Fields[9] = new DbaseFile.FieldDescriptor("UniqueID", "C", 16, 0);

            int recordLen = 1;
            for (int j = 0; j < dbaseFile.Fields.Length; j++)
            {
                recordLen += dbaseFile.Fields[j].FieldLength;
            }
            // Without a field timestamp, every record carries the time of export; the parse uses
            // the current culture.
            DateTime lastModified = DateTime.Now;
            XmlNode whenNode = doc.SelectSingleNode("kml/Document/Folder[name='field']/TimeStamp/when");
            if (whenNode != null)
            {
                lastModified = DateTime.Parse(whenNode.InnerText);
            }

            XmlNodeList nl = doc.SelectNodes("kml/Document/Folder/Placemark");
            if (nl != null)
            {
                // Loop "reference lines"
                foreach (XmlNode node in nl)
                {
                    if (node["name"] == null)
                        continue;
                    string nodename = node["name"].InnerText.ToLower();
                    if (nodename.IndexOf("reference line") <= -1 && nodename.IndexOf("ab-line") <= -1 && nodename.IndexOf("guidance line") <= -1)
                        continue;
                    XmlNode cdata = node.SelectSingleNode("LineString/coordinates");
                    if (cdata == null)
                        continue;

                    string[] points = cdata.InnerText.Trim().Split(' ');
                    Polyline polyline = new Polyline(1, points.Length)
                    {
                        Parts= { [0] = 0 }
                    };
                    int s = 0;
                    foreach (string point in points)
                    {
                        // Points are parsed with the invariant culture, straight into the
                        // polyline's array through the out parameter.
                        ParseKmlCoordinate(point, out polyline.Points[s++]);
                    }
                    // calculate bounding box
                    polyline.Box = new[] { 2000000.0, 2000000.0, -2000000.0, -2000000.0 };
                    foreach (Point point in polyline.Points)
                    {
                        // left
                        polyline.Box[0] = Math.Min(polyline.Box[0], point.X);
                        // bottom
                        polyline.Box[1] = Math.Min(polyline.Box[1], point.Y);
                        // right
                        polyline.Box[2] = Math.Max(polyline.Box[2], point.X);
                        // top
                        polyline.Box[3] = Math.Max(polyline.Box[3], point.Y);
                    }

                    shapeFile.Polylines.Add(polyline);

                    // dbf records
                    DbaseFile.Record dbaseFileRecord = new()
                                         {
                                             RecordData = new byte[recordLen]
                                         };
                    dbaseFileRecord.RecordData[0] = 32;
                    int offset = 1;
                    for (int fieldIndex = 0; fieldIndex < dbaseFile.Fields.Length; fieldIndex++)
                    {
                        int fieldLength = dbaseFile.Fields[fieldIndex].FieldLength;
                        string value = "";
                        switch (fieldIndex)
                        {
                            case 0:
                                // The date is written as yyyyMMdd, and the time in 12-hour form
                                // with a culture-dependent AM/PM designator.
                                value = lastModified.ToString("yyyyMMdd");
                                value = value.PadRight(fieldLength, ' ');
                                break;
                            case 1:
                                value = lastModified.ToString("hh:mm:ss tt");
                                value = value.PadRight(fieldLength, ' ');
                                break;
                            case 2:
                                // Every record carries the same fixed version text.
                                value = "8.5";
                                value = value.PadRight(fieldLength, ' ');
                                break;
                            case 3:
                                // Id 0 marks a two-point AB line and 1 a curve.
                                value = polyline.NumPoints == 2 ? "0" : "1";
                                value = value.PadRight(fieldLength, ' ');
                                break;
                            case 4:
                                // AB lines and curves are numbered separately: three AB lines and
                                // a curve give AB01, AB02, AB03 and CURVE01. Each counter advances
                                // once per record, because this case runs once per line.
                                value = polyline.NumPoints == 2
                                            ? string.Format("AB{0:D2}", ++abSwath)
                                            : string.Format("CURVE{0:D2}", ++cSwath);
                                value = value.PadRight(fieldLength, ' ');
                                break;
                            case 5:
                                // The length uses the same tangent-plane projection as the
                                // polyline export, with four decimals.
                                value = string.Format("{0:F4}", CalculatePolylineLength(polyline));
                                value = value.PadRight(fieldLength, ' ');
                                break;
                            case 6:
                                value = string.Format("{0:F4}", 0);
                                value = value.PadRight(fieldLength, ' ');
                                break;
                            case 7:
                                value = string.Format("{0:F4}", 0);
                                value = value.PadRight(fieldLength, ' ');
                                break;
                            case 8:
                                value = string.Format("{0:F4}", 0);
                                value = value.PadRight(fieldLength, ' ');
                                break;
                            case 9:
                                value = "";
                                value = value.PadRight(fieldLength, ' ');
                                break;
                        }
                        Array.Copy(ascEncoding.GetBytes(value), 0, dbaseFileRecord.RecordData, offset, fieldLength);
                        offset += fieldLength;
                    }
                    dbaseFile.Records.Add(dbaseFileRecord);
                }                
                // The base names are fixed, so each field folder holds one Swaths set, rewritten
                // on every export.
                shapeFile.SavePolylineFile(destination, "Swaths");
                dbaseFile.Save(destination, "Swaths");
            }
        }


        /// <summary>
        /// Joins the field's reference lines into one closed ring and writes it as a single-polygon
        /// "Boundary" shapefile. Unlike ProcessShapeFilePolygon, an open or crossing ring is
        /// dropped silently with no file and no message.
        /// </summary>
        void GenerateBoundaryFile(XmlDocument doc, string destination)
        {
            ShapeFile shapeFile = new();
            DbaseFile dbaseFile = new();
            
            ASCIIEncoding ascEncoding = new();

            // The record length is 1 + 8 + 40 + 25 + 15 + 40 + 15 + 15 + 15 + 15, which gives 189.
            dbaseFile.Fields = new DbaseFile.FieldDescriptor[9];
            dbaseFile.Fields[0] = new DbaseFile.FieldDescriptor("Date", "D", 8, 0);
            dbaseFile.Fields[1] = new DbaseFile.FieldDescriptor("Time", "C", 40, 0);
            dbaseFile.Fields[2] = new DbaseFile.FieldDescriptor("Version", "C", 25, 0);
            dbaseFile.Fields[3] = new DbaseFile.FieldDescriptor("Id", "N", 15, 0);
            dbaseFile.Fields[4] = new DbaseFile.FieldDescriptor("Name", "N", 40, 0);
            dbaseFile.Fields[5] = new DbaseFile.FieldDescriptor("Area", "N", 15, 4);
            dbaseFile.Fields[6] = new DbaseFile.FieldDescriptor("Perimeter", "N", 15, 4);
            dbaseFile.Fields[7] = new DbaseFile.FieldDescriptor("Dist1", "N", 15, 4);
            dbaseFile.Fields[8] = new DbaseFile.FieldDescriptor("Dist2", "N", 15, 4);
            
            int recordLen = 1;
            for (int j = 0; j < dbaseFile.Fields.Length; j++)
            {
                recordLen += dbaseFile.Fields[j].FieldLength;
            }
            
            DateTime lastModified = DateTime.Now;
            XmlNode whenNode = doc.SelectSingleNode("kml/Document/Folder[name='field']/TimeStamp/when");
            if (whenNode != null)
            {
                lastModified = DateTime.Parse(whenNode.InnerText);
            }

            XmlNodeList nl = doc.SelectNodes("kml/Document/Folder[name='field']/Placemark");
            if (nl != null)
            {
                int count = 0;
                foreach (XmlNode node in nl)
                {
                    if (node["name"] != null && node["name"].InnerText.ToLower().IndexOf("reference line") > -1)
                    {
                        XmlNode cdata = node.SelectSingleNode("LineString/coordinates");
                        if (cdata != null)
                            count += cdata.InnerText.Trim().Split(' ').Length;
                    }
                }

                // A point equal to the one before it is dropped. Lines "1,1 2,2" and "2,2 3,3 1,1"
                // therefore join into 1,1 2,2 3,3 1,1, with the joint stored once.
                List<string> points = new(); 
                string previous = "";
                foreach (XmlNode node in nl)
                {
                    if (node["name"] != null && node["name"].InnerText.ToLower().IndexOf("reference line") > -1)
                    {   // Loop "reference lines"
                        XmlNode cdata = node.SelectSingleNode("LineString/coordinates");
                        if (cdata != null)
                        {
                            string[] pnts = cdata.InnerText.Trim().Split(' ');
                            foreach (string pnt in pnts)
                            {
                                // previous is kept across lines; that is what removes the repeated
                                // joint where one line starts at the previous line's end.
                                if (!pnt.Equals(previous))
                                {
                                    points.Add(pnt);
                                    previous = pnt;
                                }
                            }
                        }
                    }
                }

                // compare first and last
                if (points.Count < 3)
                    return;
                // At least three points with the last equal to the first are needed; otherwise no
                // boundary file is written.
                if (points[0] != points[points.Count - 1])
                    return;
                
                Polygon polygon = new()
                {
                    Points = new Point[points.Count],
                    NumParts = 1,
                    NumPoints = points.Count,
                    Parts = new[] { 0 }
                };

                int s = 0;
                foreach (string pnt in points)
                {
                    if (!string.IsNullOrEmpty(pnt))
                    {
                        ParseKmlCoordinate(pnt, out polygon.Points[s]);
                        s++;
                    }
                }

                // WORKAROUND: sort, clockwise (for exotic shapes)
                // SBGuidance needs polygons strictly clockwise
                if (!polygon.IsClockwise)
                    Array.Reverse(polygon.Points);

                // calculate bounding box
                polygon.Box = new[] { 2000000.0, 2000000.0, -2000000.0, -2000000.0 };
                foreach (Point point in polygon.Points)
                {
                    // left
                    polygon.Box[0] = Math.Min(polygon.Box[0], point.X);
                    // bottom
                    polygon.Box[1] = Math.Min(polygon.Box[1], point.Y);
                    // right
                    polygon.Box[2] = Math.Max(polygon.Box[2], point.X);
                    // top
                    polygon.Box[3] = Math.Max(polygon.Box[3], point.Y);
                }

                // WORKAROUND: check for crossing (for exotic shapes)
                // SBGuidance cannot use self-intersecting polygons
                if (polygon.IsSelfintersecting)
                {
                    return;
                }


                // dbf records
                CalculatePolygonArea(polygon,out double polygonArea, out double polygonPerimeter);
                // The area and perimeter come from the final vertex order and the Box computed
                // above.
                shapeFile.Polygons.Add(polygon);

                DbaseFile.Record dbaseFileRecord = new()
                                     {
                                         RecordData = new byte[recordLen]
                                     };
                dbaseFileRecord.RecordData[0] = 32;
                int offset = 1;
                for (int fieldIndex = 0; fieldIndex < dbaseFile.Fields.Length; fieldIndex++)
                {
                    int fieldLength = dbaseFile.Fields[fieldIndex].FieldLength;
                    string value = "";
                    switch (fieldIndex)
                    {
                        case 0:
                            value = lastModified.ToString("yyyyMMdd");
                            value = value.PadRight(fieldLength, ' ');
                            break;
                        case 1:
                            value = lastModified.ToString("hh:mm:ss tt");
                            value = value.PadRight(fieldLength, ' ');
                            break;
                        case 2:
                            value =
                                "";
                            value = value.PadRight(fieldLength, ' ');
                            break;
                        case 3:
                            // The Id is the constant 1, and the version field is left blank.
                            value =
                                "1";
                            value = value.PadRight(fieldLength, ' ');
                            break;
                        case 4:
                            // The name comes from the first snippet in the document, lowercased
                            // and cut to 40 characters.
                            XmlNode fieldName = doc.SelectSingleNode("kml/Document/Folder/snippet");
                            value = fieldName != null ? fieldName.InnerText.ToLower() : "";
                            if (value.Length > fieldLength) value = value.Substring(0, fieldLength);
                            value = value.PadRight(fieldLength, ' ');
                            break;
                        case 5:
                            // Area and perimeter use the current culture's decimal separator and
                            // four decimals.
                            value = string.Format("{0:F4}", polygonArea);
                            value = value.PadRight(fieldLength, ' ');
                            break;
                        case 6:
                            value = string.Format("{0:F4}", polygonPerimeter);
                            value = value.PadRight(fieldLength, ' ');
                            break;
                        default:
                            value = "";
                            value = value.PadRight(fieldLength, ' ');
                            break;
                    }
                    Array.Copy(ascEncoding.GetBytes(value), 0, dbaseFileRecord.RecordData, offset,
                               fieldLength);
                    offset += fieldLength;
                }
                dbaseFile.Records.Add(dbaseFileRecord);


                // The base names are fixed, so each field folder holds one Boundary set.
                shapeFile.SavePolygonFile(destination, "Boundary");
                dbaseFile.Save(destination, "Boundary");
            }
        }
        /// <summary>
        /// Reads a KML "lon,lat[,height]" tuple into a Geodetic. The height defaults to 0 when it
        /// is absent, and the invariant culture keeps "." as the decimal separator whatever the
        /// user's settings are.
        /// </summary>
        void ParseKmlCoordinate(string coord, out Geodetic result) 
        {
            string[] split = coord.Split(new[] { ',' });
            double longitude = double.Parse(split[0].Replace(".", CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator), CultureInfo.InvariantCulture);
            double latitude = double.Parse(split[1].Replace(".", CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator), CultureInfo.InvariantCulture);
            double height = 0;
            if (split.Length > 2)
            {
                height = double.Parse(split[2].Replace(".", CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator), CultureInfo.InvariantCulture);
            }
            result = new();
            // FromDegrees takes latitude first, the reverse of the KML order.
            result.FromDegrees(latitude, longitude, height);
        }

        /// <summary>
        /// X receives the longitude and Y the latitude; any third value is ignored.
        /// </summary>
        void ParseKmlCoordinate(string coord, out Point result)
        {
            string[] split = coord.Split(new[] { ',' });
            result = new Point(double.Parse(split[0].Replace(".", CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator), CultureInfo.InvariantCulture),
            double.Parse(split[1].Replace(".", CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator), CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// For each selected field, writes guidance line files into a per-creator, per-field folder
        /// under a fixed GFF tree beside TargetFolder.
        /// </summary>
        public void ProcessRavenGFFFiles(System.ComponentModel.BackgroundWorker worker)
        {
            DirectoryInfo parentFolder = Directory.GetParent(TargetFolder);
            string destination = Path.Combine(parentFolder.FullName, "Raven");
            destination = Path.Combine(destination, "GFF");
            if (!Directory.Exists(destination))
                Directory.CreateDirectory(destination);
            
            List<KMLField> selection = KmlFields.FindAll(IsSelected);

            int count = 0;
            foreach (KMLField field in selection)
            {
                string root = "MIVATIX Export";
                string creator = MivatixEnvironment.GetCleanFileName(field.Creator);
                string fieldName = MivatixEnvironment.GetCleanFileName(field.Name);
                string fieldFolder = Path.Combine(destination, root);
                fieldFolder = Path.Combine(fieldFolder, creator);
                fieldFolder = Path.Combine(fieldFolder, fieldName);
                if (!Directory.Exists(fieldFolder))
                    Directory.CreateDirectory(fieldFolder);

                XmlDocument kmlFile = new() { XmlResolver = null };
                kmlFile.Load(field.Path);
                for (int j = 0; j < field.RefLineCount; j++)
                {
                    GenerateRavenFiles(kmlFile, fieldFolder, field.Name);
                }
                float percent = (float)count++ / selection.Count;
                worker.ReportProgress(Math.Min(100, (int)(percent * 100)));
            }
            if (count > 0)
            {
                ShowUserMessage("msgCopyFinished", MessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Writes guidance line files for each selected field into one shared folder beside
        /// TargetFolder, with no per-field subfolder. The files are told apart only by the
        /// field-name prefix that GenerateRavenFiles adds.
        /// </summary>
        public void ProcessRavenEnvisioFiles(System.ComponentModel.BackgroundWorker worker)
        {
            DirectoryInfo parentFolder = Directory.GetParent(TargetFolder);
            string destination = Path.Combine(parentFolder.FullName, "ePro");
            destination = Path.Combine(destination, "WorkOrders");
            destination = Path.Combine(destination, "GuidanceLines");
            
            if (!Directory.Exists(destination))
                Directory.CreateDirectory(destination);

            List<KMLField> selection = KmlFields.FindAll(IsSelected);

            int count = 0;
            foreach (KMLField field in selection)
            {
                XmlDocument kmlFile = new() { XmlResolver = null };
                kmlFile.Load(field.Path);
                for (int j = 0; j < field.RefLineCount; j++)
                {
                    GenerateRavenFiles(kmlFile, destination, field.Name);
                }
                float percent = (float)count++ / selection.Count;
                worker.ReportProgress(Math.Min(100, (int)(percent * 100)));
            }
            if (count > 0)
            {
                ShowUserMessage("msgCopyFinished", MessageBoxButtons.OK);
            }
        }


        /// <summary>
        /// Converts each guidance placemark into a RavenABFile that carries the field's start point
        /// as reference. It writes one file per line, named from the field and the line's kind and
        /// number.
        /// </summary>
        void GenerateRavenFiles(XmlDocument doc, string destination, string fieldName)
        {            
            int curveCount = 0;
            int abCount = 0;
            Geodetic ltpGeodetic;
            ltpGeodetic = new Geodetic();
            // The reference is the start placemark with id 0; without one, the default Geodetic is
            // used.
            XmlNode start = doc.SelectSingleNode("kml/Document/Folder[name='field']/Placemark[@id=0]");
            if (start != null)
            {
                string str = start.SelectSingleNode("Point/coordinates").InnerText;
                ParseKmlCoordinate(str, out ltpGeodetic);
                if (ltpGeodetic.Height < 0.0)
                    ltpGeodetic.Height = 0.0;
            }
            DateTime lastModified = DateTime.Now;
            XmlNode whenNode = doc.SelectSingleNode("kml/Document/Folder[name='field']/TimeStamp/when");
            if (whenNode != null)
            {
                lastModified = DateTime.Parse(whenNode.InnerText);
            }

            XmlNodeList nl = doc.SelectNodes("kml/Document/Folder/Placemark");
            if (nl != null)
            {
                // Loop "reference lines"
                foreach (XmlNode node in nl)
                {
                    if (node["name"] == null)
                        continue;
                    var nodename = node["name"].InnerText.ToLower();
                    if (nodename.IndexOf("reference line") <= -1 && nodename.IndexOf("ab-line") <= -1 && nodename.IndexOf("guidance line") <= -1)
                        continue;
                    XmlNode cdata = node.SelectSingleNode("LineString/coordinates");
                    if (cdata == null)
                        continue;

                    string[] points = cdata.InnerText.Trim().Split(' ');
                    Polyline polyline = new Polyline(1, points.Length)
                    {
                        Parts = {[0] = 0}
                    };
                    int s = 0;
                    foreach (string point in points)
                    {
                        ParseKmlCoordinate(point, out polyline.Points[s++]);
                    }
                    RavenABFile newABLine = new()
                                                {
                                                    Name = fieldName,
                                                    Reference = ltpGeodetic,
                                                    Coords = new List<Geodetic>()
                                                };
                    for (int i = 0; i < polyline.Points.Length; i++)
                    {
                        Geodetic coordinate = new Geodetic();
                        // The X/Y pair is turned back into latitude and longitude for the output,
                        // and the heights are set to 0.
                        coordinate.FromDegrees(polyline.Points[i].Y, polyline.Points[i].X, 0);
                        newABLine.Coords.Add(coordinate);
                    }

                    string filename;
                    // Two-point lines and curves are numbered separately, so a field named north
                    // gives north_ab1, north_ab2 and north_curve1.
                    if (newABLine.Coords.Count == 2)
                    {
                        ++abCount;
                        filename = string.Format("{0}_ab{1}", fieldName, abCount);
                    }
                    else
                    {
                        ++curveCount;
                        filename = string.Format("{0}_curve{1}", fieldName, curveCount);
                    }

                    newABLine.ToRavenFile(destination, filename);
                }
            }
        }

        /// <summary>
        /// Projects the vertices onto a tangent plane centred on the box and measures them there.
        /// Box must already be set.
        /// </summary>
        static void CalculatePolygonArea(Polygon polygon, out double area, out double perimeter)
        {
            Geodetic ltpGeodetic;
            ltpGeodetic = new Geodetic();
            // The centre is the middle of the box: for Box {4, 50, 6, 52} it is latitude 51,
            // longitude 5.
            double latitude = polygon.Box[1] + (polygon.Box[3] - polygon.Box[1]) / 2;
            double longitude = polygon.Box[0] + (polygon.Box[2] - polygon.Box[0]) / 2;
            ltpGeodetic.FromRadians(latitude * Constants.DEG2RAD, longitude * Constants.DEG2RAD, 0);
            CoordinateConverter conv = new CoordinateConverter(CoordinateType.C_2D);
            conv.UpdateTangentPlane(ltpGeodetic);
            Cartesian[] poly = new Cartesian[polygon.NumPoints];
            for (int i = 0; i < polygon.NumPoints; i++)
            {                
                ltpGeodetic.FromRadians(polygon.Points[i].Y * Constants.DEG2RAD, polygon.Points[i].X * Constants.DEG2RAD, 0);
                poly[i] = conv.Convert(ltpGeodetic);
            }            
            perimeter = CrsDefs.LineLength(poly);
            // The signed area's sign depends on vertex order, so its absolute value is taken
            // before scaling.
            area = Math.Abs(CrsDefs.SignedPolygonArea(poly)) * Constants.M_SQR_TO_HA; // ha
        }

        /// <summary>
        /// Uses the same box-centred projection as the polygon area. The result is narrowed to
        /// float, which the dBase fields then format with three or four decimals.
        /// </summary>
        static float CalculatePolylineLength(Polyline polyline)
        {
            Geodetic ltpGeodetic;
            ltpGeodetic = new Geodetic();
            double latitude = polyline.Box[1] + (polyline.Box[3] - polyline.Box[1]) / 2;
            double longitude = polyline.Box[0] + (polyline.Box[2] - polyline.Box[0]) / 2;
            ltpGeodetic.FromRadians(latitude * Constants.DEG2RAD, longitude * Constants.DEG2RAD, 0);
            CoordinateConverter conv = new CoordinateConverter(CoordinateType.C_2D);
            conv.UpdateTangentPlane(ltpGeodetic);
            Cartesian[] poly = new Cartesian[polyline.NumPoints];
            for (int i = 0; i < polyline.NumPoints; i++)
            {
                ltpGeodetic.FromRadians(polyline.Points[i].Y * Constants.DEG2RAD, polyline.Points[i].X * Constants.DEG2RAD, 0);
                poly[i] = conv.Convert(ltpGeodetic);
            }
            return (float)CrsDefs.LineLength(poly);
        }

        /// <summary>
        /// Gives a heading only for two-point lines, in degrees; curves and other vertex counts
        /// return 0.
        /// </summary>
        static float CalculatePolylineCourse(Polyline polyline)
        {
            if (polyline.NumPoints != 2)
                return 0f;
            Geodetic ltpGeodetic;
            ltpGeodetic = new Geodetic();
            double latitude = polyline.Box[1] + (polyline.Box[3] - polyline.Box[1]) / 2;
            double longitude = polyline.Box[0] + (polyline.Box[2] - polyline.Box[0]) / 2;
            ltpGeodetic.FromRadians(latitude * Constants.DEG2RAD, longitude * Constants.DEG2RAD, 0);
            CoordinateConverter conv = new CoordinateConverter(CoordinateType.C_2D);
            conv.UpdateTangentPlane(ltpGeodetic);
            Cartesian[] poly = new Cartesian[polyline.NumPoints];
            for (int i = 0; i < polyline.NumPoints; i++)
            {
                ltpGeodetic.FromRadians(polyline.Points[i].Y * Constants.DEG2RAD, polyline.Points[i].X * Constants.DEG2RAD, 0);
                poly[i] = conv.Convert(ltpGeodetic);
            }
            return (float)(CrsDefs.LineHeading(poly[0], poly[1]) * Constants.RAD2DEG);
        }

        /// <summary>
        /// Finds the field by Guid and sets Selected. It returns the new state, or false when no
        /// field matches.
        /// </summary>
        public bool UpdateKMLFile(Guid guid, bool select)
        {
            KMLField kmlField = null;
            foreach (KMLField field in KmlFields)
            {
                if (field.Guid.Equals(guid))
                {
                    kmlField = field;
                    break;
                }
            }

            if (kmlField != null)
            {
                kmlField.Selected = select;
                return kmlField.Selected;
            }
            return false;
        }

        /// <summary>
        /// Searches the operations of every field for the Guid, so operation Guids must be unique
        /// across all fields. It returns the new state, or false when no operation matches.
        /// </summary>
        public bool UpdateKMLOperation(Guid guid, bool select)
        {
            KMLOperation operation = null;
            foreach (KMLField field in KmlFields)
            {
                if (field.Operations != null)
                {
                    foreach (KMLOperation op in field.Operations)
                    {
                        if (op.Guid.Equals(guid))
                        {
                            operation = op;
                            break;
                        }
                    }
                }
            }            
            
            if (operation != null)
            {
                operation.Selected = select;
                return operation.Selected;
            }
            return false;
        }

        #region Private methods
        /// <summary>
        /// The language defaults to "EN" and is replaced by loader/language from the loader
        /// settings when that file and node exist. A file that is not well-formed throws out of
        /// this method.
        /// </summary>
        static string GetSystemLanguage()
        {
            string lang = "EN";
            string settingsFile = Path.Combine(MivatixEnvironment.GetFolderPath(MivatixEnvironment.SettingsFolder.Loader), "loader.xml");
            if (File.Exists(settingsFile))
            {
                XmlDocument doc = new() { XmlResolver = null };
                doc.Load(settingsFile);
                XmlNode node = doc.SelectSingleNode("loader/language");
                if (node != null)
                    lang = node.InnerText;
            }
            return lang;
        }

        /// <summary>
        /// Copies the KML file as it is when the field has no operations or all of them are
        /// selected. Otherwise it loads the file, removes the operations whose id belongs to an
        /// unselected operation, and saves the result at the target, leaving the source untouched.
        /// </summary>
        void CopyField(KMLField field, string newFilePath)
        {
            WriteLogMessage(string.Format("Copy field '{0}' to {1}", field.Name, newFilePath));
            bool copy = false;
            if (field.Operations == null)
            {
                copy = true;
            }
            else
            {
                if (field.Operations.FindAll(IsSelected).Count == field.Operations.Count)
                    copy = true;
            }
            if (copy)
            {
                File.Copy(field.Path, newFilePath, true);
                WriteLogMessage(string.Format("Field copied: {0}", newFilePath));
            }
            else
            {
                XmlDocument doc = new() { XmlResolver = null };
                doc.Load(field.Path);
                XmlNodeList nl = doc.SelectNodes("kml/Document/Folder");
                foreach (XmlNode node in nl)
                {
                    if (node.SelectSingleNode("name").InnerText.ToLower() == "operations")
                    {
                        foreach (XmlNode opNode in node.SelectNodes("Operation"))
                        {
                            int id = Convert.ToInt32(opNode.Attributes["id"].InnerText);
                            foreach (KMLOperation kmlOperation in field.Operations.FindAll(IsNotSelected))
                            {
                                if (kmlOperation.Id == id)
                                {
                                    node.RemoveChild(opNode);
                                    break;
                                }
                            }
                        }
                    }
                }
                doc.Save(newFilePath);
                WriteLogMessage(string.Format("Field saved to {0} with selected operations", newFilePath));
            }
        }

        /// <summary>
        /// When the 'lastmodified' can't be matched, this method will add one parameter to the task and field. 
        /// Normal this is an indication of two different copies of the same field that are worked on 
        /// by two different persons (or a format mismatch between the gps-box and the computer).
        /// For instance: "field.kml" at the source PC and "field-1.kml"at the 'input usb'
        /// </summary>
        void AddExtraFieldAndTask(string oldFilePath, string newFilePath)
        {
            // nr stays 0 if no free number is found.
            int nr = 0;

            DirectoryInfo directoryInfo = new(TargetFolder);
            // The search goes up to one more than the number of KML files in the target, so there
            // is always at least one candidate.
            for (int i = 1; i <= directoryInfo.GetFiles("*.kml").Length + 1; i++)
            {
                string filename;
                // The candidate name is the source path with SourceFolder and ".kml" removed plus
                // "-i". With SourceFolder E:\fields and path E:\fields\north.kml, the first
                // candidate is \north-1, tested as TargetFolder + \north-1.kml.
                filename = string.Format("{0}-{1}", oldFilePath.Replace(SourceFolder, "").Replace(".kml", ""), i);

                if (!File.Exists(TargetFolder + filename + ".kml"))
                {
                    nr = i;
                    break;
                }
            }
            string extra = "-" + nr;

            XmlDocument doc = new() { XmlResolver = null };
            doc.Load(oldFilePath);
            XmlNode snippet = doc.SelectSingleNode("kml/Document/Folder/snippet");
            // The suffix is added to the first snippet so the copied field shows a different name,
            // for example north-1.
            snippet.InnerText = snippet.InnerText + extra;

            XmlNodeList nl;
            nl = doc.SelectNodes("kml/Document/Folder[name='tasks']/Task");

            char dirsepchar = Path.DirectorySeparatorChar;
            // the task data folders of source and target, as CopyTaskDataFiles has them
            string oldTaskData = CurrentSource == Source.PC ? MivatixEnvironment.GetFolderPath(MivatixEnvironment.DataFolder.TaskData) : Path.Combine(SourceFolder, "TaskData");
            // Task data goes from the source side to the target side, in the direction
            // CurrentSource gives.
            string newTaskData = CurrentSource == Source.PC ? Path.Combine(TargetFolder, "TaskData") : MivatixEnvironment.GetFolderPath(MivatixEnvironment.DataFolder.TaskData);

            // create the new folder first
            Directory.CreateDirectory(newTaskData + dirsepchar);

            // task data
            for (int i = 0; i < nl.Count; i++)
            {
                // With task id 7, created in some year Y and extra "-1", the .xml, .dbf, .shp and
                // .shx files of TaskData\Y\7 are copied to the target as TaskData\Y\7-1.
                string taskId = nl[i].Attributes["id"].InnerText;
                DateTime tmpDate = DateTime.Parse(nl[i].SelectSingleNode("created").InnerText);

                string taskYear = tmpDate.Year.ToString();
                string oldPath = oldTaskData + dirsepchar + taskYear + dirsepchar + taskId;
                string newPath = newTaskData + dirsepchar + taskYear + dirsepchar + taskId + extra;

                // create the .svy (year) folder
                Directory.CreateDirectory(newTaskData + dirsepchar + taskYear + dirsepchar);

                try
                {
                    // copy all associated files to new location
                    File.Copy(oldPath + ".xml", newPath + ".xml");
                    // File.Copy here does not overwrite, so an existing target file throws an
                    // IOException, which this catch does not handle.
                    File.Copy(oldPath + ".dbf", newPath + ".dbf");
                    File.Copy(oldPath + ".shp", newPath + ".shp");
                    File.Copy(oldPath + ".shx", newPath + ".shx");
                }
                catch (FileNotFoundException)
                {
                    // A missing task file ends the method before the KML is saved. Files already
                    // copied for earlier tasks stay in place.
                    return; // cancel
                }

                XmlDocument taskDoc = new() { XmlResolver = null };
                taskDoc.Load(newPath + ".xml");
                // The copied task file's own ID attribute gets the same suffix, so it matches the
                // renamed id in the field KML.
                XmlNode taskIdNode = taskDoc.SelectSingleNode("Task").Attributes["ID"];
                taskIdNode.InnerText = taskIdNode.InnerText + extra;
                taskDoc.Save(newPath + ".xml");

                // add extra to ID
                nl[i].Attributes["id"].InnerText += extra;
            }

            // The new field file sits next to the target KML, with the suffix before ".kml", for
            // example north-1.kml.
            string fileName = newFilePath.Replace(".kml", extra + ".kml");
            doc.Save(fileName);
        }

        /// <summary>
        /// Copies source placemarks of the field folder into the target. A placemark whose name
        /// already exists is replaced only when the source field's timestamp is later than the
        /// target's; placemarks with new names are appended.
        /// </summary>
        void MergeField()
        {
            XmlNodeList sourceNl = sourceDocument.SelectNodes("kml/Document/Folder[name='field']/Placemark");
            XmlNodeList destNl = destDocument.SelectNodes("kml/Document/Folder[name='field']/Placemark");

            foreach (XmlNode node in sourceNl)
            {
                string field = node.SelectSingleNode("name").InnerText;
                bool remove = false;
                XmlNode existing = null;
                foreach (XmlNode destNode in destNl)
                {
                    string tmp = destNode.SelectSingleNode("name").InnerText;
                    if (field == tmp)
                    {
                        existing = destNode;
                        // The timestamps compared are those of the two field folders, not of the
                        // individual placemarks.
                        DateTime sourceDate = DateTime.Parse(sourceDocument.SelectSingleNode("kml/Document/Folder[name='field']/TimeStamp/when").InnerText);
                        DateTime destDate = DateTime.Parse(destDocument.SelectSingleNode("kml/Document/Folder[name='field']/TimeStamp/when").InnerText);
                        remove |= sourceDate <= destDate;
                        break;
                    }
                }
                if (remove)
                    continue;

                // If the target has no field folder, one is created under Document with the
                // placemark as its first child.
                XmlNode root = destDocument.SelectSingleNode("kml/Document/Folder[name='field']");
                if (root == null)
                {
                    root = destDocument.SelectSingleNode("kml/Document");
                    XmlNode folder = destDocument.CreateElement("Folder");
                    XmlNode name = destDocument.CreateElement("name");
                    name.InnerText = "field";
                    folder.AppendChild(name);
                    root.AppendChild(folder);
                    XmlNode importNode = destDocument.ImportNode(node, true);
                    folder.AppendChild(importNode);
                }
                else
                {
                    XmlNode importNode = destDocument.ImportNode(node, true);
                    if (existing == null)
                    {
                        root.AppendChild(importNode);
                    }
                    else
                    {
                        root.ReplaceChild(importNode, existing);
                    }
                }
            }
            // re-index ('id') fields
            destNl = destDocument.SelectNodes("kml/Document/Folder[name='field']/Placemark");
            // Placemark ids are renumbered from 0 in document order after merging, so the first
            // placemark becomes id 0, the one GeneratePosFile and GenerateRavenFiles read as the
            // start point.
            for (int i = 0; i < destNl.Count; i++)
            {
                destNl[i].Attributes["id"].InnerText = i.ToString();
            }
        }

        /// <summary>
        /// Copies every source point into the target. A point whose id already exists there
        /// replaces it without any timestamp check; when several target points share the id, the
        /// last one is replaced.
        /// </summary>
        void MergePoints()
        {
            XmlNodeList sourceNl = sourceDocument.SelectNodes("kml/Document/Folder[name='points']/Placemark");
            XmlNodeList destNl = destDocument.SelectNodes("kml/Document/Folder[name='points']/Placemark");

            foreach (XmlNode node in sourceNl)
            {
                XmlNode remove = null;
                foreach (XmlNode destNode in destNl)
                {
                    if (node.Attributes["id"].InnerText != destNode.Attributes["id"].InnerText)
                        continue;
                    remove = destNode;
                }
                XmlNode root = destDocument.SelectSingleNode("kml/Document/Folder[name='points']");
                if (root == null)
                {
                    root = destDocument.SelectSingleNode("kml/Document");
                    XmlNode folder = destDocument.CreateElement("Folder");
                    XmlNode name = destDocument.CreateElement("name");
                    name.InnerText = "points";
                    folder.AppendChild(name);
                    root.AppendChild(folder);
                    XmlNode importNode = destDocument.ImportNode(node, true);
                    folder.AppendChild(importNode);
                }
                else
                {
                    XmlNode importNode = destDocument.ImportNode(node, true);
                    if (remove == null)
                    {
                        root.AppendChild(importNode);
                    }
                    else
                    {
                        root.ReplaceChild(importNode, remove);
                    }
                }
            }
            WriteLogMessage("Points merged");
        }

        /// <summary>
        /// Copies source lines into the target. A line with a matching id is replaced only when its
        /// own timestamp is later than the target line's.
        /// </summary>
        void MergeLines()
        {
            XmlNodeList sourceNl = sourceDocument.SelectNodes("kml/Document/Folder[name='lines']/Placemark");
            XmlNodeList destNl = destDocument.SelectNodes("kml/Document/Folder[name='lines']/Placemark");

            foreach (XmlNode node in sourceNl)
            {
                bool remove = false;
                XmlNode existing = null;
                foreach (XmlNode destNode in destNl)
                {
                    if (node.Attributes["id"].InnerText != destNode.Attributes["id"].InnerText)
                        continue;
                    existing = destNode;
                    DateTime sourceDate = DateTime.Parse(node.SelectSingleNode("TimeStamp/when").InnerText);
                    DateTime destDate = DateTime.Parse(destNode.SelectSingleNode("TimeStamp/when").InnerText);
                    remove |= sourceDate <= destDate;
                    break;
                }
                if (remove)
                    continue;
                XmlNode root = destDocument.SelectSingleNode("kml/Document/Folder[name='lines']");
                if (root == null)
                {
                    root = destDocument.SelectSingleNode("kml/Document");
                    XmlNode folder = destDocument.CreateElement("Folder");
                    XmlNode name = destDocument.CreateElement("name");
                    name.InnerText = "lines";
                    folder.AppendChild(name);
                    root.AppendChild(folder);
                    XmlNode importNode = destDocument.ImportNode(node, true);
                    folder.AppendChild(importNode);
                }
                else
                {
                    XmlNode importNode = destDocument.ImportNode(node, true);
                    if (existing == null)
                    {
                        root.AppendChild(importNode);
                    }
                    else
                    {
                        root.ReplaceChild(importNode, existing);
                    }
                }
            }
            WriteLogMessage("Lines merged: {0}");
        }

        /// <summary>
        /// Merges only the selected operations, matched by name. An existing operation is replaced
        /// when the selected one's CreationDate is later; the source node itself is looked up by
        /// its id attribute.
        /// </summary>
        void MergeOperations(KMLField field)
        {
            if (field.Operations == null)
                return;
            XmlNodeList destNl = destDocument.SelectNodes("kml/Document/Folder[name='operations']/Operation");
            foreach (KMLOperation op in field.Operations.FindAll(IsSelected))
            {
                bool remove = false;
                XmlNode existing = null;
                foreach (XmlNode destNode in destNl)
                {
                    string opName = destNode.SelectSingleNode("name").InnerText;
                    if (op.Name != opName)
                        continue;
                    existing = destNode;
                    DateTime tmpDate = DateTime.Parse(destNode.SelectSingleNode("TimeStamp/when").InnerText);
                    remove |= op.CreationDate <= tmpDate;
                    break;
                }
                if (remove)
                    continue;
                XmlNode node = sourceDocument.SelectSingleNode(string.Format("kml/Document/Folder[name='operations']/Operation[@id={0}]", op.Id));
                XmlNode root = destDocument.SelectSingleNode("kml/Document/Folder[name='operations']");
                if (root == null)
                {
                    root = destDocument.SelectSingleNode("kml/Document");
                    XmlNode folder = destDocument.CreateElement("Folder");
                    XmlNode name = destDocument.CreateElement("name");
                    name.InnerText = "operations";
                    folder.AppendChild(name);
                    root.AppendChild(folder);
                    XmlNode importNode = destDocument.ImportNode(node, true);
                    folder.AppendChild(importNode);
                }
                else
                {
                    XmlNode importNode = destDocument.ImportNode(node, true);
                    if (existing == null)
                    {
                        root.AppendChild(importNode);
                    }
                    else
                    {
                        root.ReplaceChild(importNode, existing);
                    }
                }
            }

            // We have to re-index all 'id's, because the Auto-UPDATE doesn't know how the 
            // second PC handles new operations/fields (and all this is just an extra workaround)
            // causing id's to be potentially different!
            destNl = destDocument.SelectNodes("kml/Document/Folder[name='operations']/Operation");
            // Operation ids are renumbered from 1 in document order, so three operations become 1,
            // 2 and 3.
            for (int i = 0; i < destNl.Count; i++)
            {
                destNl[i].Attributes["id"].InnerText = (i + 1).ToString();
            }
            WriteLogMessage("Field merged");
        }

        /// <summary>
        /// The height map is handled as one whole folder. It is replaced when the source timestamp
        /// is later and appended when the target has none.
        /// </summary>
        void MergeHeightMap()
        {
            XmlNode sourceHm = sourceDocument.SelectSingleNode("kml/Document/Folder[name='heightmap']");
            XmlNode destHm = destDocument.SelectSingleNode("kml/Document/Folder[name='heightmap']");
            if (sourceHm == null)
                return;
            if (destHm != null)
            {
                DateTime sourceDate = DateTime.Parse(sourceHm.SelectSingleNode("TimeStamp/when").InnerText);
                DateTime destDate = DateTime.Parse(destHm.SelectSingleNode("TimeStamp/when").InnerText);

                if (destDate < sourceDate)
                {
                    XmlNode importNode = destDocument.ImportNode(sourceHm, true);
                    destHm.ParentNode.ReplaceChild(importNode, destHm);
                }
            }
            else
            {
                destHm = destDocument.SelectSingleNode("kml/Document");
                XmlNode importNode = destDocument.ImportNode(sourceHm, true);
                destHm.AppendChild(importNode);
            }
            WriteLogMessage("Heightmap merged");
        }

        /// <summary>
        /// Merges the overlap folder and copies its data file. The source file must exist, and when
        /// both sides have one, the "scu/updated" times in the files decide, falling back to file
        /// write times when either file lacks that node.
        /// </summary>
        void MergeOverlap()
        {
            XmlNode sourceOv = sourceDocument.SelectSingleNode("kml/Document/Folder[name='overlap']");
            XmlNode destOv = destDocument.SelectSingleNode("kml/Document/Folder[name='overlap']");
            if (sourceOv == null)
                return;
            // The data file name is taken from the folder's snippet and looked up in the source
            // side's overlap folder.
            string path = OverlapFolder(SourceFolder);
            string sourceFileName = Path.Combine(path, sourceOv.SelectSingleNode("snippet").InnerText);
            FileInfo overlapSource = new(sourceFileName);

            if (!overlapSource.Exists)
                return;

            FileInfo overlapDest;
            if (destOv != null)
            {
                path = OverlapFolder(TargetFolder);
                string destFilename = Path.Combine(path, destOv.SelectSingleNode("snippet").InnerText);
                overlapDest = new(destFilename);

                XmlDocument docSource = new() { XmlResolver = null };
                docSource.Load(overlapSource.ToString());
                XmlNode updatedSource = docSource.SelectSingleNode("scu/updated");

                XmlDocument docDest = new() { XmlResolver = null };
                DateTime sourceTime = new();
                DateTime destTime = new();

                if (overlapDest.Exists)
                {
                    docDest.Load(overlapDest.ToString());
                    XmlNode updatedDest = docDest.SelectSingleNode("scu/updated");
                    if (updatedSource != null && updatedDest != null)
                    {
                        sourceTime = DateTime.Parse(updatedSource.InnerText);
                        destTime = DateTime.Parse(updatedDest.InnerText);
                    }
                    else
                    {
                        // Fallback to last modified compare
                        sourceTime = overlapSource.LastWriteTime;
                        destTime = overlapDest.LastWriteTime;
                    }
                }

                // A target that has the folder but no data file yet always takes the source;
                // otherwise only a strictly newer source replaces it.
                if (!overlapDest.Exists || sourceTime > destTime)
                {
                    XmlNode importNode = destDocument.ImportNode(sourceOv, true);
                    destOv.ParentNode.ReplaceChild(importNode, destOv);
                }
                else
                {
                    return;
                }
            }
            else
            {
                destOv = destDocument.SelectSingleNode("kml/Document");
                XmlNode importNode = destDocument.ImportNode(sourceOv, true);
                destOv.AppendChild(importNode);
            }

            // copy also physical overlap file
            overlapDest = new FileInfo(Path.Combine(OverlapFolder(TargetFolder), sourceOv.SelectSingleNode("snippet").InnerText));
            // The copy goes to the target's overlap folder, which is created if it does not exist
            // yet.
            if (!Directory.Exists(overlapDest.Directory.ToString()))
            {
                Directory.CreateDirectory(overlapDest.Directory.ToString());
            }
            File.Copy(overlapSource.ToString(), overlapDest.ToString(), true);

            WriteLogMessage("Overlap merged");
        }

        // The overlap folder of the stick (beside its fields) or of the PC, as CopyOverlapFile uses them
        string OverlapFolder(string folder)
        {
            // The comparison is plain string equality, so a path that differs from UsbFolder only
            // in spelling, such as a trailing separator, is treated as the PC side.
            return folder == UsbFolder ? Path.Combine(folder, "Overlap") : MivatixEnvironment.GetFolderPath(MivatixEnvironment.DataFolder.Overlap);
        }

        /// <summary>
        /// Merges tasks by id, replacing an existing task only when the source "updated" time is
        /// later. The task data files of every source task are copied with overwrite, whether or
        /// not its KML node was replaced.
        /// </summary>
        void MergeTask()
        {
            XmlNodeList sourceNl = sourceDocument.SelectNodes("kml/Document/Folder[name='tasks']/Task");
            XmlNodeList destNl = destDocument.SelectNodes("kml/Document/Folder[name='tasks']/Task");

            foreach (XmlNode node in sourceNl)
            {
                bool remove = false;
                XmlNode existing = null;
                foreach (XmlNode destNode in destNl)
                {
                    if (node.Attributes["id"].InnerText != destNode.Attributes["id"].InnerText)
                        continue;
                    existing = destNode;
                    DateTime sourceDate = DateTime.Parse(node.SelectSingleNode("updated").InnerText);
                    DateTime destDate = DateTime.Parse(destNode.SelectSingleNode("updated").InnerText);
                    remove |= sourceDate <= destDate;
                }
                if (!remove)
                {
                    XmlNode root = destDocument.SelectSingleNode("kml/Document/Folder[name='tasks']");
                    if (root == null)
                    {
                        root = destDocument.SelectSingleNode("kml/Document");
                        XmlNode folder = destDocument.CreateElement("Folder");
                        XmlNode name = destDocument.CreateElement("name");
                        name.InnerText = "tasks";
                        folder.AppendChild(name);
                        root.AppendChild(folder);
                        XmlNode importNode = destDocument.ImportNode(node, true);
                        folder.AppendChild(importNode);
                    }
                    else
                    {
                        XmlNode importNode = destDocument.ImportNode(node, true);
                        if (existing == null)
                        {
                            root.AppendChild(importNode);
                        }
                        else
                        {
                            root.ReplaceChild(importNode, existing);
                        }
                    }
                }
                // Validate / overwrite (copy) related task-data files
                CopyTaskDataFiles(node.Attributes["id"].InnerText, true);
            }
            WriteLogMessage("Tasks merged");
        }

        /// <summary>
        /// Copies every file named "&lt;taskId&gt;.&lt;any extension&gt;" from anywhere under the
        /// source task folder. Each file keeps its immediate parent folder name on the target side.
        /// </summary>
        void CopyTaskDataFiles(string taskId, bool overwrite)
        {
            string filter = string.Format("{0}.*", taskId);
            string sourceFolder;
            string destFolder;

            if (CurrentSource == Source.PC)
            {
                sourceFolder = MivatixEnvironment.GetFolderPath(MivatixEnvironment.DataFolder.TaskData);
                destFolder = Path.Combine(TargetFolder, "TaskData");
            }
            else
            {
                sourceFolder = Path.Combine(SourceFolder, "TaskData");
                destFolder = MivatixEnvironment.GetFolderPath(MivatixEnvironment.DataFolder.TaskData);
            }
            if (!Directory.Exists(destFolder))
            {
                try
                {
                    Directory.CreateDirectory(destFolder);
                }
                catch (Exception)
                {
                    WriteLogMessage(string.Format("Could not create directory: {0}", destFolder));
                    throw;
                }
            }

            // The search covers all subfolders. A file found at TaskData\Y\7.shp is copied to the
            // target's TaskData\Y\7.shp.
            string[] files = Directory.GetFiles(sourceFolder, filter, SearchOption.AllDirectories);
            foreach (string filename in files)
            {
                DirectoryInfo directoryInfo = new(filename);
                string parent = directoryInfo.Parent.Name;
                string newDestFolder = Path.Combine(destFolder, parent);
                string fullPath = Path.Combine(newDestFolder, directoryInfo.Name);

                if (!Directory.Exists(newDestFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(newDestFolder);
                    }
                    catch (Exception)
                    {
                        WriteLogMessage(string.Format("Could not create directory: {0}", newDestFolder));
                        throw;
                    }
                }
                // When overwrite is false, an existing target file throws an IOException.
                File.Copy(filename, fullPath, overwrite);
            }
        }

        /// <summary>
        /// Deletes the whole field file with its side data, or only the selected operations inside
        /// it. The whole file goes when the field has no operations, or when all operations are
        /// selected and the user agrees.
        /// </summary>
        void DeleteField(KMLField field)
        {
            WriteLogMessage(string.Format("Deleting field '{0}'...", field.Name));
            bool delete = false;
            if (field.Operations == null)
            {
                delete = true;
            }
            else
            {
                // Without ApplyToAll, the question is asked only when all operations are selected.
                // A Cancel answer leaves delete false, so the branch below removes the selected
                // operations from the file and keeps the file itself.
                if (!ApplyToAll)
                {
                    if (field.Operations.FindAll(IsSelected).Count == field.Operations.Count)
                    {
                        string message = string.Format(GetResourceString("msgDeleteField"), field.Name);
                        dialogResult = ShowUserMessageApplyToAll(message, MessageBoxButtons.OKCancel);
                        delete = dialogResult == DialogResult.OK;
                    }
                }
                else
                    delete = dialogResult == DialogResult.OK && field.Operations.FindAll(IsSelected).Count == field.Operations.Count;
            }

            if (delete)
            {
                // The side data is deleted first, because each of those helpers reads the field
                // file, which is deleted last.
                DeleteTaskData(field);
                DeleteOverlapData(field);
                DeleteCoverageData(field);
                WriteLogMessage(string.Format("Deleted field: {0}", field.Path));
                File.Delete(field.Path);
            }
            else
            {
                // Removes each operation that matches a selected one on both id and name, then
                // saves the field in place.
                XmlDocument doc = new() { XmlResolver = null };
                doc.Load(field.Path);
                XmlNodeList nl = doc.SelectNodes("kml/Document/Folder");
                foreach (XmlNode node in nl)
                {
                    if (node.SelectSingleNode("name").InnerText.ToLower() == "operations")
                    {
                        foreach (XmlNode opNode in node.SelectNodes("Operation"))
                        {
                            int id = Convert.ToInt32(opNode.Attributes["id"].InnerText);
                            string name = opNode.SelectSingleNode("name").InnerText;
                            foreach (KMLOperation op in field.Operations.FindAll(IsSelected))
                            {
                                if (op.Id == id && op.Name == name)
                                {
                                    node.RemoveChild(opNode);
                                    break;
                                }
                            }
                        }
                    }
                }
                doc.Save(field.Path);
                WriteLogMessage(string.Format("Selected operation(s) deleted in {0}", field.Path));
            }
        }

        /// <summary>
        /// Copies the overlap data file named by the field's overlap folder, in the current
        /// direction. When copying from the PC, it also produces a KML report next to it on the
        /// stick.
        /// </summary>
        void CopyOverlapFile(KMLField field)
        {
            WriteLogMessage(string.Format("Copy overlap for {0}", field.Name));
            XmlDocument doc = new() { XmlResolver = null };
            doc.Load(field.Path);
            XmlNode node = doc.SelectSingleNode("kml/Document/Folder[name='overlap']");
            if (node == null)
                return;
            string source, dest;
            string filename = node.SelectSingleNode("snippet").InnerText;
            if (CurrentSource == Source.PC)
            {
                source = Path.Combine(MivatixEnvironment.GetFolderPath(MivatixEnvironment.DataFolder.Overlap), filename);
                dest = Path.Combine(Path.Combine(TargetFolder, "Overlap"), filename);
            }
            else
            {
                source = Path.Combine(Path.Combine(SourceFolder, "Overlap"), filename);
                dest = Path.Combine(MivatixEnvironment.GetFolderPath(MivatixEnvironment.DataFolder.Overlap), filename);
            }

            FileInfo destFileInfo = new(dest);
            FileInfo copyFromFile = new(source);
            // A missing data file is only logged, and the field copy continues without it.
            if (!copyFromFile.Exists)
            {
                WriteLogMessage(string.Format("Overlap data file not found: {0}", copyFromFile));
                return;
            }
            if (!Directory.Exists(destFileInfo.Directory.ToString()))
            {
                WriteLogMessage("Created 'Overlap' folder on target");
                Directory.CreateDirectory(destFileInfo.Directory.ToString());
            }
            WriteLogMessage("Copy file to " + destFileInfo);
            File.Copy(copyFromFile.ToString(), destFileInfo.ToString(), true);

            // Create KML-report
            if (CurrentSource != Source.PC) return;
            WriteLogMessage("Export overlap kml-report");
            filename = Path.GetFileNameWithoutExtension(source) + ".kml";
            dest = Path.Combine(Path.Combine(TargetFolder, "Overlap"), filename);
            // The report generator is given the PC file, the target path and the field. The file
            // at the target path is then passed through FixCDATAFragment.
            OverlapToKML reportGen = new OverlapToKML(source, dest, field);
            FixCDATAFragment(dest);
        }

        /// <summary>
        /// Runs only when copying from the PC and the field has a coverage folder. It copies the
        /// .xml, .shp, .shx and .dbf files that share the snippet's base name.
        /// </summary>
        void CopyCoverageFile(KMLField field)
        {
            WriteLogMessage(string.Format("Copy coverage for {0}", field.Name));
            if (CurrentSource != Source.PC)
                return;
            XmlDocument doc = new() { XmlResolver = null };
            doc.Load(field.Path);
            XmlNode node = doc.SelectSingleNode("kml/Document/Folder[name='coverage']");
            if (node == null)
                return;
            string filename = node.SelectSingleNode("snippet").InnerText;
            string source = Path.Combine(MivatixEnvironment.GetFolderPath(MivatixEnvironment.DataFolder.Coverage), filename);
            string dest = Path.Combine(Path.Combine(TargetFolder, "Coverage"), filename);
            // Index 0 handles .xml through the default case, then .shp, .shx and .dbf follow in
            // that order.
            for (int i = 0; i < 4; i++)
            {
                FileInfo destFileInfo;
                FileInfo copyFromFile;                
                switch (i)
                {
                    case 1:
                        destFileInfo = new FileInfo(dest + ".shp");
                        copyFromFile = new FileInfo(source + ".shp");
                        break;
                    case 2:
                        destFileInfo = new FileInfo(dest + ".shx");
                        copyFromFile = new FileInfo(source + ".shx");
                        break;
                    case 3:
                        destFileInfo = new FileInfo(dest + ".dbf");
                        copyFromFile = new FileInfo(source + ".dbf");
                        break;
                    default:
                        destFileInfo = new FileInfo(dest + ".xml");
                        copyFromFile = new FileInfo(source + ".xml");
                        break;
                }
                if (!copyFromFile.Exists)
                {
                    WriteLogMessage(string.Format("Coverage data file not found: {0}", copyFromFile));
                    // The first missing file stops the loop, and the files already copied stay at
                    // the target.
                    return;
                }
                if (!Directory.Exists(destFileInfo.Directory.ToString()))
                {
                    WriteLogMessage("Create folder " + destFileInfo.Directory);
                    Directory.CreateDirectory(destFileInfo.Directory.ToString());
                }
                WriteLogMessage("Copy file to " + destFileInfo);
                File.Copy(copyFromFile.ToString(), destFileInfo.ToString(), true);
            }
        }

        /// <summary>
        /// For each task in the field, parses its created time to find the year folder on both
        /// sides. It then copies every file whose name without extension equals the task id.
        /// </summary>
        void CopyTasksDataFiles(KMLField field)
        {
            WriteLogMessage(string.Format("Copy task data for {0}", field.Name));
            XmlDocument doc = new() { XmlResolver = null };
            doc.Load(field.Path);
            XmlNodeList nl = doc.SelectNodes("kml/Document/Folder[name='tasks']/Task");
            if (nl == null)
                return;
            foreach (XmlNode node in nl)
            {
                string tmpDate = node.SelectSingleNode("created").InnerText;
                DateTime when;
                // A created value that fits none of dateTimeFormats is logged, and that task's
                // files are not copied.
                if (DateTime.TryParseExact(tmpDate, dateTimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out when))
                {
                    int year = when.Year;
                    string source;
                    string dest;
                    if (CurrentSource == Source.PC)
                    {
                        source = MivatixEnvironment.GetFolderPath(MivatixEnvironment.DataFolder.TaskData);
                        source = Path.Combine(source, year.ToString());
                        dest = Path.Combine(TargetFolder, "TaskData");
                        dest = Path.Combine(dest, year.ToString());
                    }
                    else
                    {
                        source = Path.Combine(SourceFolder, "TaskData");
                        source = Path.Combine(source, year.ToString());
                        dest = MivatixEnvironment.GetFolderPath(MivatixEnvironment.DataFolder.TaskData);
                        dest = Path.Combine(dest, year.ToString());
                    }

                    WriteLogMessage("Source folder " + source);
                    WriteLogMessage("Target folder " + dest);
                    if (!Directory.Exists(dest))
                    {
                        WriteLogMessage("Create folder " + dest);
                        Directory.CreateDirectory(dest);
                    }

                    string id = node.Attributes["id"].InnerText;
                    WriteLogMessage("Task ID: " + id);
                    if (Directory.Exists(source))
                    {
                        DirectoryInfo dirInfo = new(source);
                        foreach (FileInfo info in dirInfo.GetFiles())
                        {
                            // The name is compared after removing its extension, so for id 7
                            // "7.xml" and "7.dbf" match but "70.xml" does not.
                            if (info.Name.Replace(info.Extension, "") == id)
                            {
                                string copyTo = Path.Combine(dest, info.Name);
                                WriteLogMessage("Copy to " + copyTo);
                                info.CopyTo(copyTo, true);
                            }
                        }
                    }
                }
                else
                {
                    WriteLogMessage(string.Format("Failed to parse: {0}", tmpDate));
                }
            }
        }

        /// <summary>
        /// Deletes the task files of each task in the field from the source side's year folder.
        /// When the year folder does not exist, it falls back to the top of the task data folder.
        /// </summary>
        void DeleteTaskData(KMLField field)
        {
            WriteLogMessage("Deleting task data...");
            XmlDocument doc = new() { XmlResolver = null };
            doc.Load(field.Path);
            XmlNodeList nl = doc.SelectNodes("kml/Document/Folder[name='tasks']/Task");
            if (nl == null)
                return;
            foreach (XmlNode node in nl)
            {
                string tmpDate = node.SelectSingleNode("created").InnerText;
                DateTime when;
                if (DateTime.TryParseExact(tmpDate, dateTimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out when))
                {
                    int year = when.Year;
                    string rootFolder = CurrentSource == Source.PC ? MivatixEnvironment.GetFolderPath(MivatixEnvironment.DataFolder.TaskData) : Path.Combine(SourceFolder, "TaskData");
                    string folder = Path.Combine(rootFolder, year.ToString());
                    string id = node.Attributes["id"].InnerText;
                    if (Directory.Exists(folder))
                    {
                        DirectoryInfo dirInfo = new(folder);
                        foreach (FileInfo info in dirInfo.GetFiles())
                        {
                            if (info.Name.Replace(info.Extension, "") != id)
                                continue;
                            WriteLogMessage("Delete " + info.FullName);
                            info.Delete();
                        }
                    }
                    else // try ALL the files in the TaskData-folder
                    {
                        // Only files directly in the task data folder are checked here, not its
                        // other subfolders.
                        DirectoryInfo dirInfo = new(rootFolder);
                        foreach (FileInfo info in dirInfo.GetFiles())
                        {
                            if (info.Name.Replace(info.Extension, "") != id)
                                continue;
                            WriteLogMessage("Delete " + info.FullName);
                            info.Delete();
                        }
                    }
                }
                else
                {
                    WriteLogMessage(string.Format("Failed to parse: {0}", tmpDate));
                }
            }
        }

        /// <summary>
        /// Deletes the overlap data file named by the field's overlap snippet from the source side;
        /// a missing file is skipped.
        /// </summary>
        void DeleteOverlapData(KMLField field)
        {
            WriteLogMessage("Deleting overlap data...");
            XmlDocument doc = new() { XmlResolver = null };
            doc.Load(field.Path);
            XmlNode node = doc.SelectSingleNode("kml/Document/Folder[name='overlap']/snippet");
            if (node == null)
                return;
            string filename = node.InnerText;
            string file = Path.Combine(OverlapFolder(SourceFolder), filename);
            if (File.Exists(file))
            {
                WriteLogMessage("Delete " + file);
                File.Delete(file);
            }
        }

        /// <summary>
        /// Deletes the four coverage files named by the coverage snippet from the source side; each
        /// one is deleted only if it exists.
        /// </summary>
        void DeleteCoverageData(KMLField field)
        {
            WriteLogMessage("Deleting coverage data...");
            XmlDocument doc = new() { XmlResolver = null };
            doc.Load(field.Path);
            XmlNode node = doc.SelectSingleNode("kml/Document/Folder[name='coverage']/snippet");
            if (node == null)
                return;
            string filename = node.InnerText;
            string folder = CurrentSource == Source.PC ? MivatixEnvironment.GetFolderPath(MivatixEnvironment.DataFolder.Coverage) : Path.Combine(SourceFolder, "Coverage");
            string xmlFile = Path.Combine(folder, filename + ".xml");
            string dbfFile = Path.Combine(folder, filename + ".dbf");
            string shapeFile = Path.Combine(folder, filename + ".shp");
            string indexFile = Path.Combine(folder, filename + ".shx");
            if (File.Exists(xmlFile))
            {
                WriteLogMessage("Delete " + xmlFile);
                File.Delete(xmlFile);
            }
            if (File.Exists(dbfFile))
            {
                WriteLogMessage("Delete " + dbfFile);
                File.Delete(dbfFile);
            }
            if (File.Exists(shapeFile))
            {
                WriteLogMessage("Delete " + shapeFile);
                File.Delete(shapeFile);
            }
            if (File.Exists(indexFile))
            {
                WriteLogMessage("Delete " + indexFile);
                File.Delete(indexFile);
            }
        }
        #endregion
        #region Private methods (selection predicates)
        /// <summary>
        /// Used as a Predicate for List.FindAll to collect the selected fields and operations.
        /// </summary>
        static bool IsSelected(KMLField kmlField)
        {
            return kmlField.Selected;
        }

        static bool IsSelected(KMLOperation kmlOperation)
        {
            return kmlOperation.Selected;
        }

        static bool IsNotSelected(KMLOperation kmlOperation)
        {
            return kmlOperation.Selected == false;
        }
        #endregion

        /// <summary>
        /// Renames the field or operation with the given Guid, both in memory and in its KML file.
        /// A field's file is also renamed to match.
        /// </summary>
        public void UpdateName(Guid guid, string value)
        {
            // Duplicate code from 'UpdateKMLOperation' to fix issue with an unknown
            // Selected-state for this 1st foreach loop
            KMLField kmlField = null;
            KMLOperation operation = null;
            string xmlFilePath = "";
            foreach (KMLField field in KmlFields)
            {
                if (field.Guid.Equals(guid))
                {
                    kmlField = field;
                    xmlFilePath = kmlField.Path;
                    break;
                }
                if (field.Operations != null)
                {
                    foreach (KMLOperation op in field.Operations)
                    {
                        if (op.Guid.Equals(guid))
                        {
                            operation = op;
                            xmlFilePath = field.Path;
                            break;
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(xmlFilePath))
            {
                XmlDocument xmlDocument = new() { XmlResolver = null };
                xmlDocument.Load(xmlFilePath);

                if (kmlField != null)
                {
                    // The new file name is the lowercased value plus the old extension. When a
                    // file with that name exists, the user is told, nothing is renamed, and the
                    // file is still saved unchanged.
                    string filename = value + Path.GetExtension(xmlFilePath);
                    string newFilePath = Path.Combine(Path.GetDirectoryName(xmlFilePath), filename.ToLower());

                    if (File.Exists(newFilePath))
                    {
                        ShowUserMessage("msgRenameFieldExist", MessageBoxButtons.OK);
                    }
                    else
                    {
                        kmlField.Name = value;
                        WriteLogMessage(string.Format("Field renamed to {0}", value));

                        foreach (XmlNode node in xmlDocument.SelectNodes("kml/Document/Folder"))
                        {
                            string xmlNodeName = node.SelectSingleNode("name").InnerText.ToLower();
                            if (xmlNodeName != "field") continue;
                            // The field folder's snippet takes the new name, and its description
                            // is refreshed from the in-memory field.
                            node.SelectSingleNode("snippet").InnerText = kmlField.Name;
                            node.SelectSingleNode("description").InnerText = kmlField.Description;
                        }

                        // The move comes before the save. xmlFilePath then points at the new file,
                        // so the updated document overwrites the moved file instead of recreating
                        // the old name.
                        File.Move(xmlFilePath, newFilePath);

                        xmlFilePath = newFilePath;
                        kmlField.Path = newFilePath;

                        WriteLogMessage(string.Format("Field file renamed to {0}", newFilePath));
                    }
                }

                if (operation != null)
                {
                    operation.Name = value;
                    WriteLogMessage(string.Format("Operation renamed to {0}", value));
                    foreach (XmlNode xmlNode in xmlDocument.SelectNodes("kml/Document/Folder"))
                    {
                        string xmlNodeName = xmlNode.SelectSingleNode("name").InnerText.ToLower();
                        if (xmlNodeName != "operations")
                            continue;
                        foreach (XmlNode node in xmlNode.SelectNodes("Operation"))
                        {
                            // The operation element is found by its id attribute alone; its name
                            // text takes the new value.
                            if (Convert.ToInt32(node.Attributes["id"].InnerText) != operation.Id)
                                continue;
                            node.SelectSingleNode("name").InnerText = operation.Name;
                            break;
                        }
                    }
                }

                // The save is followed by FixCDATAFragment so that mixed content written by
                // XmlDocument is restored before other tools read the file.
                xmlDocument.Save(xmlFilePath);
                // Add cdata-fragment ('mixed') manually, because XmlDocument doesn't handle it correctly
                // Consequence is auto-sync problems...
                FixCDATAFragment(xmlFilePath);
                WriteLogMessage(string.Format("File {0} saved", xmlFilePath));
            }
        }
        /** 
        * Restores the '<' and '>' characters that XmlDocument escaped when saving mixed CDATA content.
        * 
        * @param filePath
        */
        static void FixCDATAFragment(string filePath)
        {
            // The whole file is read into memory and closed before it is rewritten. Every "&lt;"
            // and "&gt;" in the file is restored, not only those inside the fragment.
            StreamReader inReader = File.OpenText(filePath);

            string s = inReader.ReadToEnd();
            inReader.Close();

           s = s.Replace("&lt;", "<");
           s = s.Replace("&gt;", ">");
           StreamWriter outWriter = File.CreateText(filePath);
           outWriter.Write(s);
           outWriter.Close();
        }
        /// <summary>
        /// Sorts KmlFields in place by the sort setting; any other setting leaves the scan order
        /// unchanged.
        /// </summary>
        public void SortKMLFiles()
        {
            switch (MySettings.Sort)
            {
                case SortMode.Name:
                    KmlFields.Sort(SortName);
                    break;
                case SortMode.Path:
                    KmlFields.Sort(SortPath);
                    break;
                case SortMode.Date:
                    KmlFields.Sort(SortDate);
                    break;
            }
        }
        static int SortName(KMLField x, KMLField y)
        {
            // string.CompareTo compares with the current culture, so the name order follows the
            // user's language rules.
            return x.Name.CompareTo(y.Name);
        }

        private static int SortPath(KMLField x, KMLField y)
        {
            return x.Path.CompareTo(y.Path);
        }

        // ReverseDate
        static int SortDate(KMLField x, KMLField y)
        {
            // The arguments are swapped, which puts the newest fields first.
            return y.CreationDate.CompareTo(x.CreationDate);
        }

        #region Helper methods
        /// <summary>
        /// Returns the localized text for the key, or the key itself when no resource is found.
        /// Callers can therefore pass finished text as the key. Before the constructor creates the
        /// resource manager, it returns "".
        /// </summary>
        public static string GetResourceString(string resourceName)
        {
            if (ResourceManager != null)
            {
                string resource = ResourceManager.GetString(resourceName, CultureInfo);
                if (string.IsNullOrEmpty(resource))
                    return resourceName;
                else 
                    return resource;
            }
            else
                return "";
        }

        /// <summary>
        /// Loads an image embedded under the Resources namespace of this assembly. It returns null
        /// when no such resource exists, and any failure while creating the bitmap is rethrown as
        /// ArgumentException.
        /// </summary>
        public static Bitmap GetResourceBitmap(string resourceName)
        {
            try
            {
                Stream myStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(string.Format("PerceelManager2009.Resources.{0}", resourceName));
                if (myStream != null)
                {
                    return new Bitmap(myStream);
                }
            }
            catch
            {
                throw new ArgumentException("Bitmap not found");
            }
            return null;
        }
        #endregion
    }
}
