using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Mivatix.Crs;
using Mivatix.Kml;
using Mivatix.Shp;

namespace PerceelManager2009.Classes
{
    /// <summary>
    /// N.B. BoundaryFiles switches between coordinate systems: internal = decimal degrees, persistent = decimal radians for Shapefiles or binary for KML format
    /// </summary>
    public abstract class BoundaryFile
    {
        // Segments longer than this distance are written to the Kml file as separate reference lines
        private const int AB_LINE_THRESHOLD = 50;

        //Naam van het bestand
        protected string _name;

        // What software created this file, if any
        public string Creator;

        // Area of the polygon in hectares
        public float Area;

        // Date of creation
        public DateTime Created;

        // Information concerning the file.
        public FileInfo MyFileInfo;
        public bool InfoParsed { get; protected set; }

        // Is this a perceel with 1 polygon ?
        public bool ValidBoundary { get; protected set; }

        /// <summary>
        /// The WGS-84 reference point of the bounding box.
        /// </summary>
        public Geodetic Reference;

        /// <summary>
        /// List of all the vertices of the polygon in a WGS-84 reference frame with decimal degree units.
        /// </summary>
        public List<Geodetic> Polygon;

        // Haal info uit afzonderlijke file
        // Vaak metadata aangevuld met bestandsnaamconventie
        // Vooral voor databases waar verschillende type files verzameld worden voor efficientie redenen
        public abstract void ParseInfo();

        // Constructeer polygon
        public abstract void ParseData();

        public abstract string Name { get; set; }

        // -------------------
        // Filehandling

        // Convert polygon to a Kml file
        public bool ConvertToKmlFile(Controller app, string storageLocation)
        {
            // Returns true only when a file was written. ImportField answers other than Overwrite
            // and Copy write nothing.
            geDocument document = new geDocument();
            geDateTime now = new geDateTime() { dateTime = DateTime.UtcNow, useUTC = true };

            // This assignment stays on the object, so later calls and readers see the default
            // creator.
            if (string.IsNullOrEmpty(Creator))
            {
                Creator = "MIVATIX";
            }

            var FolderField = new geFolder()
            {
                Name = "field",
                Snippet = Name,
                Creator = Creator,
                TimePrimitive = new geTimeStamp(now)
            };

            FolderField.Description = string.Format("<b>{0}:</b> {1}<br>", Controller.GetResourceString("lblName"), FolderField.Snippet);
            FolderField.Description += string.Format("<b>{0}:</b> {1}<br>", Controller.GetResourceString("lblDate"), ((geTimeStamp)FolderField.TimePrimitive).When.dateTime);
            // The description formats area and date in the current culture. The area property
            // below always uses a decimal point.
            FolderField.Description += string.Format("<b>{0}:</b> {1:F3} ha<br>", Controller.GetResourceString("lblArea"), Area);
            FolderField.Description += string.Format("<b>{0}:</b> {1}<br>", Controller.GetResourceString("lblCreatedBy"), FolderField.Creator);

            // A zero area is left out of the properties but still shown as 0.000 ha in the
            // description.
            if (Area != 0)
            {
                FolderField.Properties.Add(new geProperty("area", Area.ToString("F3", CultureInfo.InvariantCulture)));
            }

            // Reference point
            geCoordinates kmlCoor = convertToKmlCoordinate(Reference);
            var point = new gePlacemark()
            {
                ID = "0",
                Name = "Reference point",
                Geometry = new gePoint(kmlCoor)
            };

            FolderField.Features.Add(point);

            // Reference lines
            var refLines = convertToLineStrings();

            // Start ID numbering at 1
            var i = 1;
            foreach (var refLine in refLines)
            {
                var refLinePlacemark = new gePlacemark()
                {
                    ID = i.ToString(),
                    Name = string.Format("Reference line {0}", i),
                    Geometry = refLine
                };

                // Two coordinates mark a straight AB-line and more mark a curve. Shorter lines are
                // never added but still use up a number, so IDs can have gaps.
                if (refLine.Coordinates.Count == 2)
                {
                    refLinePlacemark.Description = "AB-line";
                    FolderField.Features.Add(refLinePlacemark);
                }
                else if (refLine.Coordinates.Count > 2)
                {
                    refLinePlacemark.Description = "Curve";
                    FolderField.Features.Add(refLinePlacemark);
                }
                else
                {
                    refLinePlacemark.Description = "Do-not-use";
                }

                i++;
            }

            document.Features.Add(FolderField);

            // Create Kml object
            var kml = new geKML(document);

            //Create unique filename based upon Name
            var idx = 0;
            var kmlFile = Path.Combine(storageLocation, Name + ".kml");
            // ImportField is asked about the base name only; a Copy answer then picks another name
            // without asking again.
            var importOption = app.ImportField(kmlFile);
            var saveKmlFile = false;
            switch (importOption)
            {
                case ImportOption.Overwrite:
                    saveKmlFile = true;
                    break;
                case ImportOption.Copy:
                    // Picks the first free numbered name, starting at 1. With Name.kml and
                    // Name(1).kml present, the file becomes Name(2).kml.
                    while (File.Exists(kmlFile))
                    {
                        kmlFile = Path.Combine(storageLocation, string.Format("{0}({1}).kml", Name, ++idx));
                    }
                    saveKmlFile = true;
                    break;
            }

            if (saveKmlFile)
            {
                var rawKml = kml.ToKML();
                using FileStream kmlStream = File.Create(kmlFile);
                kmlStream.Write(rawKml, 0, rawKml.Length);
                kmlStream.Close();

                return true;
            }
            return false;
        }

        // Splits the perimeter into line strings; segments longer than AB_LINE_THRESHOLD become separate lines
        private IEnumerable<geLineString> convertToLineStrings()
        {
            // Polygon must end with a repeat of its first point, which is dropped here and added
            // back at the end. A Polygon with no points makes the array length -1 and throws.
            var geLineStrings = new List<geLineString>();

            // Copy points from a list containing all of them to an array
            var allPoints = Polygon.ToArray();

            // Remove last point in the list because this is equal to the first point
            var trimmedPoints = new Geodetic[allPoints.Length - 1];
            for (var j = 0; j < allPoints.Length - 1; j++)
            {
                trimmedPoints[j] = allPoints[j];
            }

            // Trim reference outlines to have a sensible Kml rendering
            trimmedPoints = CrsDefs.DouglasPeuckerReduction(trimmedPoints, 0.000001d);

            // Now recreate the initial line with the closing point
            var geCoors = new List<geCoordinates>();

            // First point
            var point1 = convertToKmlCoordinate(trimmedPoints[0]);
            geCoors.Add(point1);

            for (var j = 1; j < trimmedPoints.Length; j++)
            {
                point1 = convertToKmlCoordinate(trimmedPoints[j]);
                var distance = CrsDefs.Distance2D(trimmedPoints[j - 1], trimmedPoints[j]);

                // Only detect long segments between points on the perimeter (we consider perimeter points to be specified with a sampling distance less than AB_LINE_THRESHOLD)
                if (distance > AB_LINE_THRESHOLD)
                {
                    // If the current line holds only its start point, the long segment becomes
                    // that line's second point and is emitted as a two-point line. Otherwise the
                    // current line ends at point j - 1, the long segment is emitted on its own,
                    // and the Add below starts a new line at point j.
                    if (geCoors.Count == 1)
                    {
                        // Previous line was only a single point which is insufficient for a LineString
                        geCoors.Add(point1);
                        geLineStrings.Add(new geLineString(geCoors));
                        geCoors = new List<geCoordinates>();
                    }
                    else
                    {
                        // Add previous line
                        geLineStrings.Add(new geLineString(geCoors));
                        // Start new line
                        geCoors = new List<geCoordinates>();
                        // Do not include long segments in the perimter line segments
                        point1 = convertToKmlCoordinate(trimmedPoints[j - 1]);
                        geCoors.Add(point1);
                        point1 = convertToKmlCoordinate(trimmedPoints[j]);
                        geCoors.Add(point1);

                        geLineStrings.Add(new geLineString(geCoors));
                        // Place holder for the next line
                        geCoors = new List<geCoordinates>();
                    }
                }
                geCoors.Add(point1);
            }

            // closing point
            geCoors.Add(geLineStrings.Count == 0 ? geCoors[0] : geLineStrings[0].Coordinates[0]);
            // The closing coordinate is always the first reduced point, because the first emitted
            // line starts there. The closing segment is never compared against AB_LINE_THRESHOLD.
            geLineStrings.Add(new geLineString(geCoors));

            return geLineStrings;
        }

        private static geCoordinates convertToKmlCoordinate(Geodetic coordinate)
        {
            // ToRadians must return latitude first, matching the FromRadians(latitude, longitude,
            // height) order used when parsing.
            var radians = coordinate.ToRadians();
            var geCoor = new geCoordinates(new geAngle90(radians[0] * 180d / Math.PI), new geAngle180(radians[1] * 180d / Math.PI));
            return geCoor;
        }

        // Name refers to the fullname/Title
        public string FullName
        {
            get
            {
                // Joined with a backslash rather than Path.Combine, so the result uses the Windows
                // separator. MyFileInfo must be set.
                return MyFileInfo.DirectoryName + "\\" + Name;
            }
        }
    }

    // FileExtention : shp dbf
    public class AmazoneBoundary : BoundaryFile
    {
        public override void ParseInfo()
        {
            // Construeer dbf filename
            var filePath = System.IO.Path.GetFileNameWithoutExtension(MyFileInfo.FullName);
            // The attribute table is expected next to the shapefile with the same base name.
            // Without it, Creator, Created and Area stay as they were.
            var dbfPath = Path.Combine(MyFileInfo.DirectoryName, filePath + ".dbf");

            if (File.Exists(dbfPath))
                try
                {
                    var dbfFile = new DbaseFile();
                    dbfFile.Load(dbfPath);

                    // Set before the record is decoded, so they remain even when parsing fails
                    // below.
                    Creator = "Amazone";
                    Created = MyFileInfo.LastWriteTime;

                    // Pak eerste record maar daar zit maar 1 record in, als er wat is .. hoofd_loc
                    var field = new string[dbfFile.FieldCount];
                    var ascii = new ASCIIEncoding();
                    // Only the first record is read; an empty table throws and is caught below.
                    var record = dbfFile.Records[0];
                    // Starts at 1 because the first byte of every dBase record is the deletion
                    // flag. Fields then follow in declaration order with their fixed widths.
                    var index = 1;
                    for (var j = 0; j < dbfFile.FieldCount; j++)
                    {
                        int length = dbfFile.Fields[j].FieldLength;
                        field[j] = ascii.GetString(record.RecordData, index, length);
                        index += length;

                        if (dbfFile.Fields[j].FieldName == "Area")
                        {
                            // A value such as "12.345 ha" becomes 12.345; the invariant culture
                            // expects a decimal point.
                            var areaString = field[j].Replace("ha", "");
                            Area = float.Parse(areaString.Trim(), CultureInfo.InvariantCulture);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Failures are only written to the console, and InfoParsed is still set.
                    Console.WriteLine(e.Message);
                }

            InfoParsed = true;
        }

        public override void ParseData()
        {
            // Construeer shp file
            try
            {
                var pol = new ShapeFile();
                pol.Load(MyFileInfo.FullName);

                // For bowtie fields, trend is to break it up into seperate polygons; for simplicity, for now we ignore bowtie fields
                if (pol.Polygons.Count == 1)
                {
                    // Files with zero or several polygons leave ValidBoundary, Polygon and
                    // Reference unchanged.
                    ValidBoundary = true;
                    // degrees to radians; use extents to determine reference point
                    // radians used as a persistent number format to reduce rounding errors through save/open cycles
                    double latRef = (pol.Polygons[0].Box[1] + (pol.Polygons[0].Box[3] - pol.Polygons[0].Box[1]) / 2) * (Math.PI / 180d);
                    double longRef = (pol.Polygons[0].Box[0] + (pol.Polygons[0].Box[2] - pol.Polygons[0].Box[0]) / 2) * (Math.PI / 180d);
                    Geodetic geoRef = new Geodetic();
                    geoRef.FromRadians(latRef, longRef, 0);
                    Reference = geoRef;

                    Polygon = new List<Geodetic>();

                    // degrees to radians
                    for (var j = 0; j < pol.Polygons[0].Points.Length; j++)
                    {
                        // X is longitude and Y is latitude. Every point of every part of the
                        // polygon goes into one list, closing points included.
                        var latitude = pol.Polygons[0].Points[j].Y * (Math.PI / 180d);
                        var longitude = pol.Polygons[0].Points[j].X * (Math.PI / 180d);
                        Geodetic myPoint = new Geodetic();
                        myPoint.FromRadians(latitude, longitude, 0.0);
                        Polygon.Add(myPoint);
                    }
                }
                else
                {
                    Console.WriteLine("Invalid polygon file");
                }
            }
            catch (Exception e)
            {
                // Load and conversion errors are only logged.
                Console.WriteLine(e.Message);
            }
        }

        public override string Name
        {
            get
            {
                if (string.IsNullOrEmpty(_name))
                {
                    _name = System.IO.Path.GetFileNameWithoutExtension(MyFileInfo.FullName);
                    // Drops the last six characters of the base name, so "North123456.shp" gives
                    // "North". Names shorter than six characters make Remove throw. The result is
                    // cached in _name.
                    _name = _name.Remove(_name.Length - 6);
                }
                return _name;
            }

            set { _name = value; }
        }
    }

    public class KatasterFile : BoundaryFile
    {
        public override void ParseInfo()
        {
            InfoParsed = true;
        }

        public override void ParseData()
        {
            var theDoc = new System.Xml.XmlDocument();
            // With no resolver, external resources referenced by the document are not loaded.
            theDoc.XmlResolver = null;
            theDoc.Load(MyFileInfo.FullName);

            var mgr = new System.Xml.XmlNamespaceManager(theDoc.NameTable);
            mgr.AddNamespace("gid", "http://www.adv-online.de/namespaces/adv/gid/6.0");
            mgr.AddNamespace("gml", "http://www.opengis.net/gml/3.2");
            mgr.AddNamespace("wfs", "http://www.adv-online.de/namespaces/adv/gid/wfs");

            if (theDoc.DocumentElement != null)
            {
                // Name must equal the gml:id of the parcel element; it is placed into the XPath
                // between double quotes.
                string xmlPath = string.Format("//gml:featureMember/gid:AX_Flurstueck[@gml:id=\"{0}\"]", Name);
                var node = theDoc.SelectSingleNode(xmlPath, mgr);

                if (node != null)
                {
                    var gridPoints = new List<Cartesian>();
                    var nodeList = node.SelectNodes("gid:position//gml:posList", mgr);

                    if (nodeList != null)
                    {
                        for (var j = 0; j < nodeList.Count; j++)
                        {
                            var posListTxt = nodeList[j].InnerText;
                            var posListArray = posListTxt.Split(' ');

                            // Pairs are read as X then Y, and the last pair is skipped; for a
                            // closed GML ring that is the repeat of its first point. Ten numbers
                            // give pairs at 0, 2, 4 and 6. Points of all rings go into one list.
                            for (var i = 0; i < posListArray.Length - 2; i += 2)
                            {
                                var point = new Cartesian()
                                {
                                    X = double.Parse(posListArray[i], CultureInfo.InvariantCulture),
                                    Y = double.Parse(posListArray[i + 1], CultureInfo.InvariantCulture)
                                };
                                gridPoints.Add(point);
                            }
                        }
                        // Voeg eerste punt ook aan laatste punt toe
                        gridPoints.Add(gridPoints[0]);

                        // Ontrafel SRS resource zodat x waarden niet meer geKorrigeerd hoeven te worden
                        var Xvalue = 0.0;
                        // A position without a gml:Surface makes this throw. srsName must split on
                        // '_' into exactly four parts, and the third part selects the offset added
                        // to every X.
                        var theAttribute = node.SelectSingleNode("gid:position//gml:Surface", mgr).Attributes["srsName"];
                        if (theAttribute != null)
                        {
                            var theValue = theAttribute.Value.Split('_');
                            if (theValue.Length == 4)
                            {
                                switch (theValue[2])
                                {
                                    case "3GK2":
                                        Xvalue = 2e6;
                                        break;
                                    case "3GK3":
                                        Xvalue = 3e6;
                                        break;
                                    case "3GK4":
                                        Xvalue = 4e6;
                                        break;
                                    case "3GK5":
                                        Xvalue = 5e6;
                                        break;
                                    default:
                                        Xvalue = 0.0;
                                        break;
                                }
                            }
                        }
                        // An unrecognised zone or absent srsName leaves Polygon and Reference
                        // unchanged and marks the boundary invalid.
                        if (Xvalue != 0.0)
                        {
                            Polygon = new List<Geodetic>();
                            foreach (var gridPoint in gridPoints)
                            {
                                // Katasters zijn altijd in Duitsland >> alle coordinaten omrekenen vanuit GK-Nord cirkels 1:3000 naar WGS-84
                                var tmp = new GK_in_WGS84(gridPoint.Y, Xvalue + gridPoint.X, 0, "Automatische Ermittlung", "Deutschland Potsdamm 2001");
                                // Hemispheres are fixed to north and east; the converter's
                                // latitude and longitude are stored as returned.
                                Geodetic myPoint = new Geodetic()
                                {
                                    Latitude = tmp.Latitude,
                                    LatitudeHemisphere = 'N',
                                    Longitude = tmp.Longitude,
                                    LongitudeHemisphere = 'E',
                                    Height = 0
                                };
                                Polygon.Add(myPoint);
                            }
                            Reference = CalculateReference();
                            ValidBoundary = true;
                        }
                        else
                        {
                            ValidBoundary = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Centre of the bounding box of all points in degrees, height included. The start values
        /// lie outside valid latitude and longitude and bound heights to ±2000000, so the first
        /// point replaces them. With an empty Polygon, every component comes out 0.
        /// </summary>
        private Geodetic CalculateReference()
        {
            var latLongMin = new double[] { 90, 180, 2000000 };
            var latLongMax = new double[] { -90, -180, -2000000 };

            foreach (var p in Polygon)
            {
                var tmp = p.ToDegrees();
                latLongMin[0] = Math.Min(latLongMin[0], tmp[0]);
                latLongMin[1] = Math.Min(latLongMin[1], tmp[1]);
                latLongMin[2] = Math.Min(latLongMin[2], tmp[2]);

                latLongMax[0] = Math.Max(latLongMax[0], tmp[0]);
                latLongMax[1] = Math.Max(latLongMax[1], tmp[1]);
                latLongMax[2] = Math.Max(latLongMax[2], tmp[2]);
            }

            var center = new Geodetic();
            var centerDegrees = new double[3];
            centerDegrees[0] = latLongMin[0] + (latLongMax[0] - latLongMin[0]) / 2;
            centerDegrees[1] = latLongMin[1] + (latLongMax[1] - latLongMin[1]) / 2;
            centerDegrees[2] = latLongMin[2] + (latLongMax[2] - latLongMin[2]) / 2;
            center.FromDegrees(centerDegrees[0], centerDegrees[1], centerDegrees[2]);
            return center;
        }

        public override string Name
        {
            get
            {
                // Never derived from the file. It must be set before ParseData, which looks the
                // parcel up by it.
                return _name;
            }

            set { _name = value; }
        }
    }
}
