/*
 * Holds one polyline shapefile and converts it into a KML guidance-line file. The caller sets
 * MyFileInfo first. ParseInfo then reads creator and date when a dBase file with the same base
 * name exists. ParseData loads the polylines as radians and sets Reference at the centre of their
 * bounding box. ConvertToKmlFile needs ParseData to have filled Polylines with at least one line;
 * it reduces each line, builds field, guidance line and operation folders, and writes the result
 * where the Controller's import choice allows.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Mivatix.Shp;
using Mivatix.Kml;
using Mivatix.Crs;

namespace PerceelManager2009.Classes
{
    public class PolylineFile
    {
        /// <summary>
        /// Backing field for Name; null or empty means the name comes from the file name.
        /// </summary>
        protected string _name;

        public Guid Tag;
        /// <summary>
        /// ParseInfo sets this to true whether or not the dBase file existed or loaded.
        /// </summary>
        public bool InfoParsed;
        public string Creator;
        public FileInfo MyFileInfo;
        public DateTime Created;
        /// <summary>
        /// Centre of the polylines' combined bounding box, set by ParseData.
        /// </summary>
        public Geodetic Reference;
        /// <summary>
        /// One array of points per shapefile polyline, in file order.
        /// </summary>
        public List<Geodetic[]> Polylines;

        /// <summary>
        /// Looks for a .dbf beside the shapefile. Creator is set to 'Unknown' and Created to the
        /// shapefile's last write time only when that file exists and loads without exception; load
        /// errors go to the console.
        /// </summary>
        public void ParseInfo()
        {
            string fileName = Path.GetFileNameWithoutExtension(MyFileInfo.FullName);
            string dbf = Path.Combine(MyFileInfo.DirectoryName, fileName + ".dbf");

            if (File.Exists(dbf))
            {
                try
                {
                    DbaseFile myFile = new DbaseFile();
                    myFile.Load(dbf);

                    Creator = "Unknown";
                    Created = MyFileInfo.LastWriteTime;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            InfoParsed = true;
        }

        public void ParseData()
        {
            try
            {
                ShapeFile shp = new ShapeFile();
                shp.Load(MyFileInfo.FullName);

                // With no polylines, Reference and Polylines keep whatever they held before.
                if (shp.Polylines.Count > 0)
                {
                    // Start values lie far outside any degree range, so the first box replaces
                    // them.
                    double minLat = 2e6;
                    double minLon = 2e6;
                    double maxLat = -2e6;
                    double maxLon = -2e6;

                    for (int i = 0; i < shp.Polylines.Count; i++)
                    {
                        // Box is read as min X, min Y, max X, max Y, with X taken as longitude and
                        // Y as latitude.
                        minLat = Math.Min(minLat, shp.Polylines[i].Box[1]);
                        minLon = Math.Min(minLon, shp.Polylines[i].Box[0]);

                        maxLat = Math.Max(maxLat, shp.Polylines[i].Box[3]);
                        maxLon = Math.Max(maxLon, shp.Polylines[i].Box[2]);
                    }

                    // The reference is the midpoint of the combined box converted to radians, e.g.
                    // latitudes 52.0 to 52.2 give 52.1 degrees.
                    double lat = (minLat + ((maxLat - minLat) / 2)) * Constants.DEG2RAD;
                    double lon = (minLon + ((maxLon - minLon) / 2)) * Constants.DEG2RAD;

                    Reference = new Geodetic();
                    Reference.FromRadians(lat, lon, 0);
                    Polylines = new List<Geodetic[]>();

                    for (int i = 0; i < shp.Polylines.Count; i++)
                    {
                        List<Geodetic> points = new List<Geodetic>();
                        for (int l = 0; l < shp.Polylines[i].Points.Length; l++)
                        {
                            double latitude = shp.Polylines[i].Points[l].Y * Constants.DEG2RAD;
                            double longitude = shp.Polylines[i].Points[l].X * Constants.DEG2RAD;

                            Geodetic point = new Geodetic();
                            point.FromRadians(latitude, longitude, 0);

                            points.Add(point);
                        }
                        Polylines.Add(points.ToArray());
                    }
                }
            }
            catch (Exception e)
            {
                // Load or parse errors are written to the console and not rethrown, so the fields
                // may be unset after a failure.
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Builds the KML tree and asks app.ImportField how to store it; returns true only when a
        /// file was written.
        /// </summary>
        public bool ConvertToKmlFile(Controller app, string storageLocation)
        {
            geDocument document = new geDocument();
            geDateTime time = new geDateTime();
            time.dateTime = DateTime.UtcNow;
            time.useUTC = true;

            geFolder fieldsFolder = new geFolder();
            fieldsFolder.Name = "field";
            fieldsFolder.Snippet = Name;
            fieldsFolder.Creator = "UNKNOWN";
            fieldsFolder.TimePrimitive = new geTimeStamp(time);
            
            // The description lines use localized labels; the area is fixed at 0 and formatted
            // with three decimals.
            fieldsFolder.Description = string.Format("<b>{0}:</b> {1}<br>", Controller.GetResourceString("lblName"), fieldsFolder.Snippet);
            fieldsFolder.Description += string.Format("<b>{0}:</b> {1}<br>", Controller.GetResourceString("lblDate"), ((geTimeStamp)fieldsFolder.TimePrimitive).When.dateTime);
            fieldsFolder.Description += string.Format("<b>{0}:</b> {1:F3} ha<br>", Controller.GetResourceString("lblArea"), 0f);
            fieldsFolder.Description += string.Format("<b>{0}:</b> {1}<br>", Controller.GetResourceString("lblCreator"), fieldsFolder.Creator);

            // Reference must already have been set by ParseData, as must Polylines.
            geCoordinates geRef = convertToKmlCoordinate(Reference);
            gePlacemark placemarkRef = new gePlacemark();
            placemarkRef.ID = "0";
            placemarkRef.Name = "Reference point";
            placemarkRef.Geometry = new gePoint(geRef);
            fieldsFolder.Features.Add(placemarkRef);

            List<geLineString> lineStrings = convertToLineStrings();
            // lineStrings[0] requires at least one polyline. A line reduced to exactly two points
            // is labelled an AB-line, and any other count a curve.
            string lineStringType = (lineStrings[0].Coordinates.Count == 2) ? "AB-line" : "Curve";

            gePlacemark placemarkLineString = new gePlacemark();
            placemarkLineString.ID = "1";
            placemarkLineString.Name = "Reference line 1";
            placemarkLineString.Geometry = lineStrings[0];
            placemarkLineString.Description = lineStringType;
            fieldsFolder.Features.Add(placemarkLineString);


            geFolder pathFolder = new geFolder();
            pathFolder.Name = "guidance lines";

            // Ids start at 2 because 0 and 1 are taken by the reference point and reference line.
            // The first guidance line therefore gets id 2, the id the operation below references.
            int id = 2;
            foreach (geLineString ls in lineStrings)
            {
                lineStringType = (ls.Coordinates.Count == 2) ? "AB-line" : "Curve";

                gePlacemark placemark = new gePlacemark();
                placemark.ID = id.ToString();
                placemark.Geometry = ls;
                placemark.Name = lineStringType;
                pathFolder.Features.Add(placemark);
                id++;
            }

            geFolder operationsFolder = new geFolder();
            operationsFolder.Name = "operations";

            geOperation operation = new geOperation();
            operation.ID = "1";
            operation.Name = "GUIDANCE LINE";
            operation.Creator = "UNKNOWN";
            operation.TimePrimitive = new geTimeStamp(time);
            operation.OperationMode = geOperationModeEnum.GuidanceLine;
            operation.ReferenceIds = new List<int>() { 2 };
            operation.Locked = true;
            operation.WorkWidth = new geWorkWidth() { Machine = 3 };
            operation.WorkWidth.Pattern = new gePattern() { Enabled = false };
            operationsFolder.Features.Add(operation);

            document.Features.Add(fieldsFolder);
            document.Features.Add(operationsFolder);
            document.Features.Add(pathFolder);

            geKML kml = new geKML(document);
            int addSuffix = 0;

            string outputLocation = Path.Combine(storageLocation, Name + ".kml");
            // The Controller decides from the target path whether to copy, overwrite or skip. Any
            // option other than Copy or Overwrite leaves saveFile false, so nothing is written.
            ImportOption option = app.ImportField(outputLocation);
            bool saveFile = false;

            switch (option)
            {
                case ImportOption.Copy:
                    // Copy never replaces a file: with Name.kml and Name(1).kml present it picks
                    // Name(2).kml.
                    while (File.Exists(outputLocation))
                    {
                        outputLocation = Path.Combine(storageLocation, string.Format("{0}({1}).kml", Name, ++addSuffix));
                    }
                    saveFile = true;
                    break;

                case ImportOption.Overwrite:
                    saveFile = true;
                    break;
            }

            if (saveFile)
            {
                byte[] buffer = kml.ToKML();

                using FileStream metafile = File.Create(outputLocation);
                metafile.Write(buffer, 0, buffer.Length);
                metafile.Close();

                return true;
            }
            return false;
        }

        private static geCoordinates convertToKmlCoordinate(Geodetic coordinate)
        {
            // Index 0 of the returned array is used as latitude and index 1 as longitude, both
            // turned back into degrees for KML.
            double[] tmp = coordinate.ToRadians();

            geCoordinates result = new geCoordinates(new geAngle90(tmp[0] * Constants.RAD2DEG), new geAngle180(tmp[1] * Constants.RAD2DEG));
            return result;
        }

        private List<geLineString> convertToLineStrings()
        {
            List<geLineString> coords = new List<geLineString>();

            for (int i = 0; i < Polylines.Count; i++)
            {
                Geodetic[] lineString = Polylines[i];
                // Lines of more than two points are simplified with the Douglas-Peucker algorithm
                // at tolerance 0.000001, while shorter lines are kept as they are. Each line needs
                // at least one point for the [0] access below.
                Geodetic[] lineStringReduced = (lineString.Length > 2) ? CrsDefs.DouglasPeuckerReduction(lineString, 0.000001) : lineString;

                List<geCoordinates> tmpCoordinates = new List<geCoordinates>();
                geCoordinates tmpCoord = convertToKmlCoordinate(lineStringReduced[0]);
                tmpCoordinates.Add(tmpCoord);
                for (int j = 1; j < lineStringReduced.Length; j++)
                {
                    tmpCoord = convertToKmlCoordinate(lineStringReduced[j]);
                    tmpCoordinates.Add(tmpCoord);
                }
                coords.Add(new geLineString(tmpCoordinates));
            }
            return coords;
        }


        public string Name
        {
            get
            {
                // Falls back to the shapefile's base name when no name is set, and keeps it in
                // _name.
                if (string.IsNullOrEmpty(_name))
                {
                    _name = Path.GetFileNameWithoutExtension(MyFileInfo.FullName);
                }
                return _name;
            }
            set
            {
                // The setter picks a name for which no .shp file exists in the file's directory,
                // appending (1), (2) and so on to the given value. For example, with Field.shp
                // present, 'Field' becomes 'Field(1)'.
                int addSuffix = 0;
                _name = value;

                while (File.Exists(Path.Combine(MyFileInfo.DirectoryName, _name + ".shp")))
                {
                    _name = string.Format("{0}({1})", value, ++addSuffix);
                }
            }
        }

        public string FullName
        {
            get
            {
                // Directory, a backslash and Name, without any extension.
                return MyFileInfo.DirectoryName + "\\" + Name;
            }
        }
    }
}
