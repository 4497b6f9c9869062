/*
 * xUnit tests that write KML fields into a ProgramFixture's PC folder and drive the Controller
 * through the same calls as copying from the PC. The chosen export runs on a BackgroundWorker
 * while the test thread pumps messages. The tests then read back shapefile geometry, dBase
 * columns, Trimble FmX and Raven files, and the messages shown to the user. Each fixture is
 * disposed through using.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Mivatix.Shp;
using PerceelManager2009;
using PerceelManager2009.Classes;
using Xunit;

namespace PerceelManager.Tests
{
    public class ExportTests
    {
        // about 100.27 m east (A-B, the AB line) by 100.14 m north; the curve B-C-D-A closes it: 1.0041 ha
        const string Square = "5,52,0 5.00146,52,0|5.00146,52,0 5.00146,52.0009,0 5,52.0009,0 5,52,0";

        /// <summary>A field as KML text: reference point, the reference lines ('|' between them) and a points folder</summary>
        static void WriteKml(ProgramFixture app, string name, string lines)
        {
            // Line placemarks get ids from 1 upward, because the reference point takes id 0; the
            // points folder holds one point, id 7, at height 3.5.
            string placemarks = string.Concat(lines.Split('|').Select((l, i) => $"<Placemark id=\"{i + 1}\"><name>Reference line {i + 1}</name><LineString><coordinates>{l}</coordinates></LineString></Placemark>"));
            // The file name is the field name plus ".kml"; the creator TEST matches the folder
            // name that the FmX and Raven GFF paths expect.
            File.WriteAllText(Path.Combine(app.PcFolder, name + ".kml"), $"<kml><Document><Folder><name>field</name><snippet>{name}</snippet><creator>TEST</creator><TimeStamp><when>2020-05-01T10:00:00Z</when></TimeStamp>"
                + $"<Placemark id=\"0\"><name>Reference point</name><Point><coordinates>5,52,0</coordinates></Point></Placemark>{placemarks}</Folder>"
                + "<Folder><name>points</name><Placemark id=\"7\"><name>Stone</name><description>big</description><Point><coordinates>5.0007,52.0004,3.5</coordinates></Point></Placemark></Folder></Document></kml>");
        }

        /// <summary>The window's Copy from the PC: all fields selected, the export of the mode run on a BackgroundWorker</summary>
        static ProgramFixture Export(ExportMode mode, params string[] fields)
        {
            var app = new ProgramFixture();
            // Arguments come in name/lines pairs, so the count must be even.
            for (int i = 0; i < fields.Length; i += 2)
                WriteKml(app, fields[i], fields[i + 1]);
            // Start must come before the Controller is read.
            app.Start();
            Controller c = app.Controller;
            c.MySettings.Export = mode;
            c.CurrentSource = Source.PC;
            c.KmlFields = new List<KMLField>();
            c.GetKMLFiles();
            // Every field that GetKMLFiles found is marked selected by its Guid.
            c.KmlFields.ForEach(f => c.UpdateKMLFile(f.Guid, true));
            var worker = new BackgroundWorker { WorkerReportsProgress = true };
            Exception error = null;
            bool done = false;
            // The exception is stored rather than lost on the worker thread, and done is set on
            // both paths so the wait below ends.
            worker.DoWork += (s, e) =>
            {
                try
                {
                    if (mode == ExportMode.TrimbleFmX) c.ProcessFmXFiles(worker);
                    else if (mode == ExportMode.RavenGFF) c.ProcessRavenGFFFiles(worker);
                    else if (mode == ExportMode.RavenEnvisio) c.ProcessRavenEnvisioFiles(worker);
                    else c.ProcessShapeFiles(worker);
                }
                catch (Exception ex) { error = ex; }
                done = true;
            };
            worker.RunWorkerAsync();
            // Keeps the message loop running on this thread while the worker runs, so progress
            // reports and dialogs can be handled.
            while (!done)
                Application.DoEvents();
            Assert.Null(error);
            return app;
        }

        static ShapeFile Shapes(string path)
        {
            var shapes = new ShapeFile();
            shapes.Load(path + ".shp");
            return shapes;
        }

        static object[][] Dbase(string path)
        {
            var dbase = new DbaseFile();
            dbase.Load(path + ".dbf");
            // Returns columns, not rows: dbf[f][r] is field f of record r, so dbf[2][0] is the
            // third field of the first record.
            return Enumerable.Range(0, dbase.FieldCount).Select(dbase.GetRecords).ToArray();
        }

        [Fact]
        public void ShapefilePolygonHoldsTheClosedBoundaryAndItsAreaInHa()
        {
            // Only Square closes: Open has one line, and Apart's second line starts at (5,
            // 52.0009), not where the first one ends.
            using var app = Export(ExportMode.ShapefilePolygon, "Square", Square, "Open", "5,52,0 5.00146,52,0", "Apart", "5,52,0 5.00146,52,0|5,52.0009,0 5,52,0");
            string path = Path.Combine(app.UsbFolder, "shapefiles", "polygons", "Square");
            Polygon polygon = Shapes(path).Polygons.Single();
            Assert.Equal(5, polygon.NumPoints);
            Assert.Equal(polygon.Points[0], polygon.Points[4]);
            Assert.True(polygon.IsClockwise); // the square is drawn counter-clockwise
            object[][] dbf = Dbase(path);
            // The area column gives 100.27 × 100.14 m ≈ 10041 m², or about 1.004 ha.
            Assert.Equal(new object[] { 2 }, dbf[0]);
            Assert.Equal(new object[] { "square" }, dbf[1]);
            Assert.Equal(1.004, (float)dbf[2][0], 3);
            Assert.Equal(new[] { "'Apart'\r\nThe reference lines do not connect.", "'Open'\r\nThe reference lines do not form a closed boundary.", "Copying finished." }, app.Messages);
            // Open and Apart write no polygon file, so Square's is the only one.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path), "*.shp"));
        }

        [Fact]
        public void ShapefileLinesAndPointsReadBack()
        {
            using (var app = Export(ExportMode.ShapefilePolylines, "Square", Square))
            {
                string path = Path.Combine(app.UsbFolder, "shapefiles", "polylines", "Square");
                // The AB line has two points, and the curve B-C-D-A has four.
                Assert.Equal(new[] { 2, 4 }, Shapes(path).Polylines.Select(l => l.NumPoints));
                object[][] dbf = Dbase(path);
                Assert.Equal(new object[] { 1, 2 }, dbf[0]);
                Assert.Equal(new object[] { "AB", "CURVE" }, dbf[1]);
                Assert.Equal(100.27, (float)dbf[2][0], 2); // length in m
                // The curve length is 100.14 + 100.27 + 100.14 = 300.55 m.
                Assert.Equal(300.55, (float)dbf[2][1], 2);
                // The AB line runs due east, which gives a course of 90.
                Assert.Equal(new object[] { 90f, 0f }, dbf[3]); // course in degrees, only for an AB line
            }
            using (var app = Export(ExportMode.ShapefilePoints, "Square", Square))
            {
                string path = Path.Combine(app.UsbFolder, "shapefiles", "points", "Square");
                // The KML height 3.5 ends up as the third value of the point.
                Assert.Equal(new PointM(5.0007, 52.0004, 3.5), Shapes(path).PointMs.Single());
                Assert.Equal(new[] { new object[] { 7 }, new object[] { "Stone" }, new object[] { "big" } }, Dbase(path));
            }
        }

        [Fact]
        public void TrimbleFmXWritesPosSwathsAndBoundary()
        {
            using var app = Export(ExportMode.TrimbleFmX, "Square", Square, "Open", "5,52,0 5.00146,52,0");
            string folder = Path.Combine(app.Home, "usb", "AgGPS", "Data", "MIVATIX Export", "TEST");
            // The .pos name is built from the reference point 5,52,0 written with seven decimals.
            Assert.True(File.Exists(Path.Combine(folder, "Square", "5.0000000E52.0000000N0H.pos")));
            string swaths = Path.Combine(folder, "Square", "Swaths");
            Assert.Equal(new[] { 2, 4 }, Shapes(swaths).Polylines.Select(l => l.NumPoints));
            object[][] dbf = Dbase(swaths);
            // The Id is the fourth field.
            Assert.Equal(new object[] { 0, 1 }, dbf[3]); // Id: 0 AB line, 1 curve
            Assert.Equal(100.27, (float)dbf[5][0], 2);
            string boundary = Path.Combine(folder, "Square", "Boundary");
            Polygon ring = Shapes(boundary).Polygons.Single();
            Assert.Equal(5, ring.NumPoints);
            Assert.True(ring.IsClockwise);
            dbf = Dbase(boundary);
            Assert.Equal(1.0041, (float)dbf[5][0], 4); // ha
            // The perimeter is 2·100.27 + 2·100.14 = 400.82 m.
            Assert.Equal(400.82, (float)dbf[6][0], 1); // perimeter in m
            Assert.True(File.Exists(Path.Combine(folder, "Open", "Swaths.shp")));
            // Open still gets swaths but no boundary, and unlike the shapefile polygon export it
            // adds no message.
            Assert.False(File.Exists(Path.Combine(folder, "Open", "Boundary.shp")));
            Assert.Equal(new[] { "Copying finished." }, app.Messages);
        }

        [Fact]
        public void RavenGffAndEProWriteAbAndIdFiles()
        {
            // Both Raven modes are checked with the same assertions; only the target folder
            // differs.
            foreach ((ExportMode mode, string folder) in new[] { (ExportMode.RavenGFF, Path.Combine("Raven", "GFF", "MIVATIX Export", "TEST", "Square")), (ExportMode.RavenEnvisio, Path.Combine("ePro", "WorkOrders", "GuidanceLines")) })
            {
                using var app = Export(mode, "Square", Square);
                string path = Path.Combine(app.Home, "usb", folder, "Square_");
                // One RavenABFile is reused: MyFileInfo is reassigned and ParseData runs again for
                // the curve file.
                var ab = new RavenABFile { MyFileInfo = new FileInfo(path + "ab1.ab") };
                ab.ParseData();
                Assert.Equal(2, ab.CoordsCount);
                // Coords[1] is point B, read back as latitude, longitude and height, and rounded
                // to 9 decimals.
                Assert.Equal(new[] { 52, 5.00146, 0 }, ab.Coords[1].ToDegrees().Select(d => Math.Round(d, 9)));
                byte[] bytes = File.ReadAllBytes(path + "ab1.ab");
                Assert.Equal(1, BitConverter.ToInt32(bytes, 40)); // coordinate type: AB line
                Assert.Equal(52 * Math.PI / 180, BitConverter.ToDouble(bytes, 48), 12); // reference point
                Assert.Contains("DisplayName=Square", File.ReadAllLines(path + "ab1.id"));
                ab.MyFileInfo = new FileInfo(path + "curve1.ab");
                ab.ParseData();
                Assert.Equal(4, ab.CoordsCount);
                // The curve file uses the same layout as the AB file, with type 2 at offset 40.
                Assert.Equal(2, BitConverter.ToInt32(File.ReadAllBytes(path + "curve1.ab"), 40));
                Assert.True(File.Exists(path + "curve1.id"));
            }
        }
    }
}
