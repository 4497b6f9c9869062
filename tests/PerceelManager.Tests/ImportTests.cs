/*
 * Runs each import mode of the controller from start to finish. A test writes source files under
 * the fixture's home "usb" folder. Import then sets the mode, lists the files and converts them,
 * and AssertField reads the resulting KML back with the XPaths the program uses to list fields.
 * WriteShapes, Square, Line, Write and Degrees only build inputs, and each test owns a
 * ProgramFixture that its using statement disposes. Most expected reference points are the centre
 * of the written coordinates' bounding box: for example, Square(5, 52, 0.002) spans 5 to 5.002 and
 * 52 to 52.002, which gives 5.001, 52.001.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using Mivatix.Common;
using Mivatix.Crs;
using Mivatix.Shp;
using PerceelManager2009;
using PerceelManager2009.Classes;
using Xunit;

namespace PerceelManager.Tests
{
    public class ImportTests
    {
        /// <summary>Lists the stick's files of the import mode and converts them all, as the window does</summary>
        static IList Import(ProgramFixture app, ImportMode mode)
        {
            // The fixture starts lazily, so a test that already called Start, or that imports
            // twice, keeps the same controller and its queued answers.
            if (app.Controller == null)
                app.Start();
            // The mode is set on the shared settings before listing, because GetImportFiles is
            // called with no arguments and the rows of ShapefileBecomesAField expect a different
            // KML from the same stick contents for each mode.
            app.Controller.MySettings.Import = mode;
            IList files = app.Controller.GetImportFiles();
            // The worker is never started: ProcessImportFiles runs on this thread.
            // WorkerReportsProgress is set because BackgroundWorker.ReportProgress throws
            // InvalidOperationException when it is false.
            app.Controller.ProcessImportFiles(new BackgroundWorker { WorkerReportsProgress = true }, files);
            // The listed files are returned, not the converted ones. IsoXmlFieldsBecomeFields
            // counts 3 even though one field is later skipped as invalid.
            return files;
        }

        /// <summary>The field of a written KML by GetKMLFiles' XPaths: name, reference point (lon, lat), reference lines' point counts</summary>
        static void AssertField(string path, string name, double lon, double lat, params int[] linePoints)
        {
            var doc = new XmlDocument();
            doc.Load(path);
            // The field is the Folder whose name child is "field", and its snippet holds the
            // displayed name.
            XmlNode field = doc.SelectSingleNode("kml/Document/Folder[name='field']");
            Assert.Equal(name, field.SelectSingleNode("snippet").InnerText);
            // Placemark id 0 is the reference point. KML writes "lon,lat,alt", so index 0 is
            // longitude and index 1 is latitude.
            string[] point = field.SelectSingleNode("Placemark[@id=0]/Point/coordinates").InnerText.Split(',');
            // Compared to 6 decimal places, so coordinates that were transformed or averaged need
            // only agree to that precision.
            Assert.Equal(lon, double.Parse(point[0], CultureInfo.InvariantCulture), 6);
            Assert.Equal(lat, double.Parse(point[1], CultureInfo.InvariantCulture), 6);
            // Every LineString in the field folder counts as a reference line. Each entry is the
            // number of space-separated coordinate tuples, in document order; the square
            // boundaries are expected as four two-point lines, 2, 2, 2, 2.
            Assert.Equal(linePoints, field.SelectNodes("Placemark/LineString/coordinates").Cast<XmlNode>().Select(n => n.InnerText.Trim().Split(' ').Length));
        }

        /// <summary>
        /// Five points with the last repeating the first, so the ring is closed. The order runs
        /// north, east, then south, which is clockwise in the lon/lat plane, the ring order
        /// shapefiles use for outer rings.
        /// </summary>
        internal static Point[] Square(double lon, double lat, double size) =>
            new[] { new Point(lon, lat), new Point(lon, lat + size), new Point(lon + size, lat + size), new Point(lon + size, lat), new Point(lon, lat) };

        /// <summary>
        /// Consecutive values are paired as lon, lat: Line(5, 52, 5, 52.001) gives two points. An
        /// odd trailing value is dropped by the integer division.
        /// </summary>
        static Point[] Line(params double[] lonLat) => Enumerable.Range(0, lonLat.Length / 2).Select(i => new Point(lonLat[2 * i], lonLat[2 * i + 1])).ToArray();

        /// <summary>A polygon or polyline shapefile with a dbf holding each shape's TYPE</summary>
        internal static void WriteShapes(string folder, string name, bool polygons, params (int type, Point[] points)[] shapes)
        {
            Directory.CreateDirectory(folder);
            var shapeFile = new ShapeFile();
            // One numeric column TYPE, 4 characters wide with no decimals; the MiniGIS test stores
            // codes such as 1101 in it.
            var dbf = new DbaseFile { Fields = new[] { new DbaseFile.FieldDescriptor("TYPE", "N", 4, 0) } };
            foreach ((int type, Point[] points) in shapes)
            {
                // Each shape is a single part. Box is [minX, minY, maxX, maxY] computed from its
                // own points.
                var line = new Polyline(1, points.Length) { Points = points, Box = new[] { points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y) } };
                if (polygons)
                    shapeFile.Polygons.Add(new Polygon { Box = line.Box, NumParts = 1, NumPoints = line.NumPoints, Parts = line.Parts, Points = points });
                else
                    shapeFile.Polylines.Add(line);
                // A dBASE record starts with its deletion flag, where a space means the record is
                // live, followed by the value right-aligned to the field width: 0 becomes "    0"
                // and 1101 becomes " 1101". A type with more than 4 digits would not fit the
                // field.
                dbf.Records.Add(new DbaseFile.Record { RecordData = Encoding.ASCII.GetBytes(" " + type.ToString().PadLeft(4)) });
            }
            // The shape file and the dbf are saved under the same folder and name, so they pair up
            // as one shapefile.
            if (polygons)
                shapeFile.SavePolygonFile(folder, name);
            else
                shapeFile.SavePolylineFile(folder, name);
            dbf.Save(folder, name);
        }

        /// <summary>
        /// The path is returned so a caller can keep it, as XmlFileBecomesAField does to compare it
        /// with the corrupted list.
        /// </summary>
        static string Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        static Geodetic Degrees(double lat, double lon)
        {
            var geodetic = new Geodetic();
            // Latitude comes before longitude here, unlike Line and Square; altitude is 0.
            geodetic.FromDegrees(lat, lon, 0);
            return geodetic;
        }

        /// <summary>
        /// Both shapefiles are on the stick in every row, so two files are listed each time, yet
        /// only the row's own KML may appear in the PC folder. The AmazoneBoundary row expects the
        /// field named "North" from the file "NorthGrenze".
        /// </summary>
        [Theory]
        [InlineData(ImportMode.ShapefileBoundary, "NorthGrenze", 5.001, 52.001, 2, 2, 2, 2)]
        [InlineData(ImportMode.AmazoneBoundary, "North", 5.001, 52.001, 2, 2, 2, 2)]
        [InlineData(ImportMode.GuidanceLines, "GuidanceLines", 5.0005, 52.0005, 2)]
        public void ShapefileBecomesAField(ImportMode mode, string name, double lon, double lat, params int[] linePoints)
        {
            using var app = new ProgramFixture();
            string folder = Path.Combine(app.Home, "usb", "shapes");
            WriteShapes(folder, "NorthGrenze", true, (0, Square(5, 52, 0.002)));
            WriteShapes(folder, "GuidanceLines", false, (0, Line(5, 52, 5, 52.001)), (0, Line(5, 52, 5.0005, 52.0008, 5.001, 52.001)));

            // The count is of listed stick files, not of written fields.
            Assert.Equal(2, Import(app, mode).Count);
            // Directory.GetFiles on the PC folder also proves that no other file was written.
            Assert.Equal(new[] { name + ".kml" }, Directory.GetFiles(app.PcFolder).Select(Path.GetFileName));
            AssertField(Path.Combine(app.PcFolder, name + ".kml"), name, lon, lat, linePoints);
        }

        [Fact]
        public void SecondImportAnsweredCopyAndTwoPolygonShapefileSkipped()
        {
            using var app = new ProgramFixture();
            string folder = Path.Combine(app.Home, "usb", "shapes");
            WriteShapes(folder, "Field", true, (0, Square(5, 52, 0.002)));
            WriteShapes(folder, "Two", true, (0, Square(5, 52, 0.002)), (0, Square(5.01, 52, 0.002)));

            Import(app, ImportMode.ShapefileBoundary);
            // The answer is queued between the imports because only the second import meets an
            // existing field.
            app.Answer("Copy");
            Import(app, ImportMode.ShapefileBoundary);

            // The names are sorted because Directory.GetFiles does not promise any order.
            Assert.Equal(new[] { "Field(1).kml", "Field.kml" }, Directory.GetFiles(app.PcFolder).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Contains("Skipped invalid file: Two", app.Log());
        }

        [Fact]
        public void FmXExportComesBackAsBoundaryAndSwaths()
        {
            using var app = new ProgramFixture();
            Write(Path.Combine(app.PcFolder, "akker.kml"), "<kml><Document><Folder><name>field</name><snippet>Akker</snippet><creator>Jan</creator>" +
                "<TimeStamp><when>2020-05-01T10:00:00Z</when></TimeStamp><Placemark id=\"0\"><name>Reference point</name><Point><coordinates>5.001,52.001,0</coordinates></Point></Placemark>" +
                "<Placemark id=\"1\"><name>Reference line 1</name><LineString><coordinates>5,52,0 5,52.002,0 5.002,52.002,0</coordinates></LineString></Placemark>" +
                "<Placemark id=\"2\"><name>Reference line 2</name><LineString><coordinates>5.002,52.002,0 5.002,52,0 5,52,0</coordinates></LineString></Placemark></Folder></Document></kml>");
            app.Start();
            // The source and a fresh KmlFields list are set before GetKMLFiles fills the list, and
            // the only file lands at index 0.
            app.Controller.CurrentSource = Source.PC;
            app.Controller.KmlFields = new List<KMLField>();
            app.Controller.GetKMLFiles();
            // The listed field is flagged by its Guid before ProcessFmXFiles runs.
            app.Controller.UpdateKMLFile(app.Controller.KmlFields[0].Guid, true);
            app.Controller.ProcessFmXFiles(new BackgroundWorker { WorkerReportsProgress = true });

            // No stick files are written by this test, so the import reads only what the export
            // produced.
            Import(app, ImportMode.TrimbleBoundary);
            AssertField(Path.Combine(app.PcFolder, "Jan_Akker_boundary.kml"), "Jan_Akker_boundary", 5.001, 52.001, 2, 2, 2, 2);
            Import(app, ImportMode.TrimbleSwaths);
            AssertField(Path.Combine(app.PcFolder, "Akker.kml"), "Akker", 5.001, 52.001, 3, 3);
        }

        [Fact]
        public void IsoXmlFieldsBecomeFields()
        {
            using var app = new ProgramFixture();
            // In ISO 11783 TaskData, C holds latitude and D holds longitude, so this ring is the
            // square 5 to 5.002 by 52 to 52.002, left unclosed.
            const string ring = "<PLN A=\"1\"><LSG A=\"1\"><PNT C=\"52\" D=\"5\"/><PNT C=\"52\" D=\"5.002\"/><PNT C=\"52.002\" D=\"5.002\"/><PNT C=\"52.002\" D=\"5\"/></LSG></PLN>";
            Write(Path.Combine(app.Home, "usb", "TASKDATA", "TASKDATA.XML"),
                $"<ISO11783_TaskData><PFD A=\"PFD1\" C=\"Noord\"><PNT C=\"52.0015\" D=\"5.0005\"/>{ring}</PFD><PFD A=\"PFD2\" C=\"Zuid\">{ring}</PFD><PFD A=\"PFD3\" C=\"Leeg\"/></ISO11783_TaskData>");

            // Each PFD element is listed as its own item, giving 3 from one file.
            Assert.Equal(3, Import(app, ImportMode.IsoXmlBoundary).Count);
            Assert.Contains("Skipped invalid file: Leeg", app.Log()); // a field without boundary points
            AssertField(Path.Combine(app.PcFolder, "Noord.kml"), "Noord", 5.0005, 52.0015, 2, 2, 2, 2);
            AssertField(Path.Combine(app.PcFolder, "Zuid.kml"), "Zuid", 5.001, 52.001, 2, 2, 2, 2);
        }

        // A cadastre parcel in 3GK3 (Rechtswert 3500100 lies 100 m east of 9 degrees; DHDN to WGS84 shifts it west)
        // and a John Deere setup with two AB lines, the one shorter than 20 m left out
        [Theory]
        [InlineData(ImportMode.BundesKataster, "alkis/flur.xml", "<wfs:FeatureCollection xmlns:wfs=\"http://www.adv-online.de/namespaces/adv/gid/wfs\" " +
            "xmlns:gml=\"http://www.opengis.net/gml/3.2\" xmlns:gid=\"http://www.adv-online.de/namespaces/adv/gid/6.0\"><gml:featureMember><gid:AX_Flurstueck gml:id=\"DENI0001\">" +
            "<gid:position><gml:Surface srsName=\"urn:adv:crs:DE_DHDN_3GK3_NI000\"><gml:posList>500000 5800000 500200 5800000 500200 5800200 500000 5800200 500000 5800000</gml:posList>" +
            "</gml:Surface></gid:position></gid:AX_Flurstueck></gml:featureMember></wfs:FeatureCollection>", "DENI0001", 9.000407, 52.334286, 2, 2, 2, 2)]
        [InlineData(ImportMode.JohnDeereGS2GS3, "GS3/setup.xml", "<Setup xmlns:rcdsetup=\"urn:setup\" xmlns:rcdscbase=\"urn:base\">" +
            "<rcdsetup:Field created=\"2020-05-01T10:00:00\" a=\"1\" b=\"2\" name=\"Deere Veld\">" +
            "<ABLine name=\"long\"><rcdscbase:APoint lat=\"52\" lon=\"5\"/><rcdscbase:BPoint lat=\"52.001\" lon=\"5\"/></ABLine>" +
            "<ABLine name=\"short\"><rcdscbase:APoint lat=\"52\" lon=\"5.002\"/><rcdscbase:BPoint lat=\"52.0001\" lon=\"5.002\"/></ABLine></rcdsetup:Field></Setup>",
            "Deere Veld", 5.001, 52.0005, 2)]
        public void XmlFileBecomesAField(ImportMode mode, string file, string xml, string name, double lon, double lat, params int[] linePoints)
        {
            using var app = new ProgramFixture();
            Write(Path.Combine(app.Home, "usb", file), xml);
            // An empty file cannot be loaded as XML. It is expected in corruptedFiles and in the
            // log, while the valid file beside it is still converted.
            string broken = Write(Path.Combine(app.Home, "usb", "broken.xml"), ""); // named and skipped, as a corrupted KML is

            Import(app, mode);

            Assert.Equal(new[] { broken }, app.Controller.corruptedFiles);
            Assert.Contains("Failed to load broken.xml", app.Log());
            // Only the cadastre mode is expected to leave IsBoundaryCollection set.
            Assert.Equal(mode == ImportMode.BundesKataster, app.Controller.IsBoundaryCollection);
            AssertField(Path.Combine(app.PcFolder, name + ".kml"), name, lon, lat, linePoints);
        }

        [Fact]
        public void RavenIniAndAbFilesBecomeFields()
        {
            using var app = new ProgramFixture();
            string folder = Path.Combine(app.Home, "usb", "Raven");
            // The "R" round-trip format writes the radians with full precision, so converting back
            // gives the same degrees.
            string Radians(double degrees) => (degrees * Math.PI / 180).ToString("R", CultureInfo.InvariantCulture);
            Write(Path.Combine(folder, "ePro.ini"), $"swath.pattern=STRAIGHT\nnavmath.ref.lat={Radians(52.0005)}\nnavmath.ref.lon={Radians(5)}\nnavmath.ref.alt=0\n" +
                $"swath.alat={Radians(52)}\nswath.alon={Radians(5)}\nswath.blat={Radians(52.001)}\nswath.blon={Radians(5)}\n");
            // A PIVOT pattern file sits next to the STRAIGHT one. Assert.Single below expects only
            // ePro to be listed.
            Write(Path.Combine(folder, "pivot.ini"), "swath.pattern=PIVOT\n");
            // The AB file's stored reference point, 52.0005 / 5, differs from the expected 5.001,
            // 52, which is the centre of its two coordinates.
            new RavenABFile { Name = "Lijn", Reference = Degrees(52.0005, 5), Coords = new List<Geodetic> { Degrees(52, 5), Degrees(52, 5.002) } }.ToRavenFile(folder, "Lijn_ab1");

            Assert.Single(Import(app, ImportMode.RavenIniFile));
            AssertField(Path.Combine(app.PcFolder, "ePro.kml"), "ePro", 5, 52.0005, 2);
            // Holding the file with FileAccess.Read and FileShare.Read means the import can open
            // it only for reading, with a share mode that allows other readers.
            using (File.Open(Path.Combine(folder, "Lijn_ab1.ab"), FileMode.Open, FileAccess.Read, FileShare.Read)) // open in another program
                Import(app, ImportMode.RavenABFile);
            AssertField(Path.Combine(app.PcFolder, "Lijn_ab1.kml"), "Lijn_ab1", 5.001, 52, 2);
        }

        [Fact]
        public void FendtZipBecomesAField()
        {
            using var app = new ProgramFixture();
            string zip = Path.Combine(app.Home, "usb", "Fendt", "velden.zip");
            Directory.CreateDirectory(Path.GetDirectoryName(zip));
            // The nested using statements dispose the writer before the archive, so the entry is
            // flushed before the zip's central directory is written.
            using (var archive = new ZipArchive(File.Create(zip), ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("veld.kml").Open()))
                writer.Write("<kml><Document><name>Fendt Veld</name>" +
                    "<Placemark><ExtendedData><Data name=\"WaylineType\"><value>0</value></Data></ExtendedData><LineString><coordinates>\n5,52,0\n5,52.001,0\n</coordinates></LineString></Placemark>" +
                    "<Placemark><ExtendedData><Data name=\"WaylineType\"><value>3</value></Data></ExtendedData><LineString><coordinates>\n5.001,52,0\n5.0012,52.0008,0\n5.002,52.001,0\n</coordinates></LineString></Placemark>" +
                    "</Document></kml>");

            Import(app, ImportMode.FendtVarioGuide);

            AssertField(Path.Combine(app.PcFolder, "Fendt Veld.kml"), "Fendt Veld", 5.001, 52.0005, 2, 3);
        }

        [Theory]
        [InlineData(ImportMode.MiniGIS, "Blok1")]
        [InlineData(ImportMode.KWS, "Bedrijf_Perceel_Blok1")]
        public void MiniGisFolderBecomesConfigurationAndFields(ImportMode mode, string fileName)
        {
            using var app = new ProgramFixture();
            string folder = Path.Combine(app.Home, "usb", "Bedrijf", "Perceel", "Blok1");
            // Two squares 5 to 5.001 and 5.002 to 5.003 span 5 to 5.003 in longitude, which gives
            // the expected reference longitude 5.0015.
            WriteShapes(folder, "AreaFeature", true, (0, Square(5, 52, 0.001)), (0, Square(5.002, 52, 0.001)));
            // Two east-west lines and one north-south line at 5.0015, each with its own TYPE code
            // in the dbf.
            WriteShapes(folder, "LineFeature", false, (1101, Line(4.999, 52.0005, 5.004, 52.0005)), (1102, Line(5.0015, 51.999, 5.0015, 52.002)), (1104, Line(4.999, 52.0002, 5.004, 52.0002)));

            Import(app, mode);

            string documentation = MivatixEnvironment.GetFolderPath(MivatixEnvironment.DataFolder.documentation);
            string configuration = MivatixEnvironment.GetFolderPath(MivatixEnvironment.DataFolder.configuration);
            // The field KMLs go to the documentation folder, and the shapefiles checked below go
            // to the configuration folder, not the PC field folder.
            AssertField(Path.Combine(documentation, fileName + ".kml"), "Blok1", 5.0015, 52.0005, 2);
            AssertField(Path.Combine(documentation, fileName + "_alleys.kml"), "Blok1 (alleys)", 5.0015, 52.0005, 2);
            var intersections = new ShapeFile();
            intersections.Load(Path.Combine(configuration, fileName + ".shp"));
            Assert.Equal(4, intersections.Points.Count);
            Assert.True(File.Exists(Path.Combine(configuration, fileName + "_plots.shp")));
        }
    }
}
