/*
 * Turns a shapefile of guidance swaths into a KML file. ParseDbfFile reads the sibling .dbf for
 * the swath count and creation time. ParseShpFile reads every polyline into Polylines and sets
 * Reference to the centre of their joint bounding box. ConvertToKmlFile then writes a folder
 * holding a reference marker and one placemark per usable line. ConvertToKmlFile reads Reference
 * and Polylines, so ParseShpFile must have succeeded first. Name and Creator come from the names
 * of the file's folder and its parent folder.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using Mivatix.Crs;
using Mivatix.Kml;
using Mivatix.Shp;
using Mivatix.Common;



namespace PerceelManager2009.Classes
{
    public class SwathFile
    {
        public int SwathCount;
        public DateTime Created;
        public FileInfo MyFileInfo;
        /// <summary>
        /// ParseShpFile sets this with FromRadians, and convertToKmlCoordinate reads it back with
        /// ToRadians, converting to degrees only for KML.
        /// </summary>
        public Geodetic Reference; //Coördinates in degrees
        /// <summary>
        /// Holds one array per shapefile polyline, in file order; it stays null until ParseShpFile
        /// finds at least one polyline.
        /// </summary>
        public List<Geodetic[]> Polylines; //List of array of degree coördinates

        

        #region properties
        private bool dbfParsed;
        /// <summary>
        /// Set once ParseDbfFile has run, whether or not a .dbf was found or read without error.
        /// </summary>
        public bool DbfParsed
        {
            get
            {
                return dbfParsed;
            }

            private set
            {
                dbfParsed = value;
            }
        }

        private bool validSwath;
        /// <summary>
        /// Becomes true once ParseShpFile has found at least one polyline and is never reset to
        /// false.
        /// </summary>
        public bool ValidSwath
        {
            get
            {
                return validSwath;
            }

            private set
            {
                validSwath = value;
            }
        }
        #endregion

        #region convenience methods
        /// <summary>
        /// Gives the folder holding the file. It is also used as the KML snippet and, once cleaned,
        /// as the output file name.
        /// </summary>
        public string Name
        {
            get
            {
                //Return what you like from path
                if (MyFileInfo.Directory.Name == null)
                    return "Trimble field";
                return MyFileInfo.Directory.Name;
            }
        }

        /// <summary>
        /// Gives the parent folder's name; for example, a file at X/Y/f.shp has Name Y and Creator
        /// X.
        /// </summary>
        public string Creator
        {
            get
            {
                if (MyFileInfo.DirectoryName == null || MyFileInfo.Directory.Parent == null)
                    return "Trimble device";
                return (MyFileInfo.Directory.Parent.Name);
            }
        }

        #endregion

        public void ParseDbfFile()
        {
            // Add information from .dbf file.
            // Count of swaths
            // Date

            string fileName = Path.GetFileNameWithoutExtension(MyFileInfo.FullName);
            string dbfFile = Path.Combine(MyFileInfo.DirectoryName, fileName + ".dbf");
            if (File.Exists(dbfFile))
            {
                try
                {
                    DbaseFile dbf = new DbaseFile();
                    dbf.Load(dbfFile);
                    string[] fieldData = new string[dbf.FieldCount];
                    // The record count is taken as the number of swaths and is set before the
                    // first record is read.
                    SwathCount = dbf.RecordCount;
                    ASCIIEncoding enc = new ASCIIEncoding();
                    DbaseFile.Record Record = dbf.Records[0];
                    // Only the first record is read. Its bytes start at 1 because the first byte
                    // of each dBASE record is the deletion flag. Fields follow back to back, so
                    // each field starts where the previous one ended; for example, lengths 8 and
                    // 10 give offsets 1 and 9.
                    int fromByte = 1;
                    for (int i = 0; i < dbf.FieldCount; i++)
                    {
                        int fieldLength = dbf.Fields[i].FieldLength;
                        fieldData[i] = enc.GetString(Record.RecordData, fromByte, fieldLength);
                        fromByte = fromByte + fieldLength;
                        //Now check if it's one of the known fields.
                        if (dbf.Fields[i].FieldName == "Date")
                        {
                            // Reads the Date field as yyyyMMdd text (four digits of year, two of
                            // month, two of day), giving midnight of that day.
                            int Year = int.Parse(fieldData[i].Substring(0, 4));
                            int Month = int.Parse(fieldData[i].Substring(4, 2));
                            int Day = int.Parse(fieldData[i].Substring(6, 2));
                            Created = new DateTime(Year, Month, Day);
                        }

                        if (dbf.Fields[i].FieldName == "Time")
                        {
                            // Reads the Time field as two-digit hour, minute and second at
                            // positions 0, 3 and 6, with am or pm at position 8. For example, hour
                            // 3 with pm becomes 15, and hour 12 with am becomes 0.
                            int Hour = int.Parse(fieldData[i].Substring(0, 2));
                            int Minute = int.Parse(fieldData[i].Substring(3, 2));
                            int Second = int.Parse(fieldData[i].Substring(6, 2));
                            string meridiem = fieldData[i].Substring(8, 2);
                            if (meridiem == "pm" && Hour < 12)
                                Hour = Hour + 12;
                            else if (meridiem == "am" && Hour == 12)
                                Hour = 0;
                            // The time is added to Created rather than set, so the result relies
                            // on the Date field coming earlier in the record. A Date field after
                            // it replaces Created and drops the time.
                            Created = Created.AddHours(Hour);
                            Created = Created.AddMinutes(Minute);
                            Created = Created.AddSeconds(Second);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any load or parse error only prints its message and leaves whatever fields
                    // were already set.
                    Console.WriteLine(e.Message);
                }
            }
            DbfParsed = true;
        }

        public void ParseShpFile()
        {
            // Add information from .shp file.
            // Reference
            // Polylines
            try
            {
                ShapeFile myShapefile = new ShapeFile();
                myShapefile.Load(MyFileInfo.FullName);
                // With no polylines nothing is set, so ValidSwath stays false and Polylines stays
                // null.
                if (myShapefile.Polylines.Count > 0)
                {
                    ValidSwath = true;
                    // calculate middle of swaths
                    double minB = 2000000;
                    double minL = 2000000;
                    double maxB = -2000000;
                    double maxL = -2000000;
                    for (int i = 0; i < myShapefile.Polylines.Count; i++)
                    {
                        minB = Math.Min(minB, myShapefile.Polylines[i].Box[1]);
                        minL = Math.Min(minL, myShapefile.Polylines[i].Box[0]);
                        maxB = Math.Max(maxB, myShapefile.Polylines[i].Box[3]);
                        maxL = Math.Max(maxL, myShapefile.Polylines[i].Box[2]);
                    }
                    // For example, latitudes 52.0 to 52.2 give 52.1 degrees, about 0.9093 radians.
                    double midB = (minB + ((maxB - minB) / 2)) * (Math.PI / 180);
                    double midL = (minL + ((maxL - minL) / 2)) * (Math.PI / 180);
                    Reference = new Geodetic();
                    Reference.FromRadians(midB, midL, 0);

                    Polylines = new List<Geodetic[]>();
                    for (int j = 0; j < myShapefile.Polylines.Count; j++)
                    {
                        List<Geodetic> curSwath = new List<Geodetic>();
                        // Every point is copied, so a multi-part polyline becomes one joined line.
                        for (int i = 0; i < myShapefile.Polylines[j].Points.Length; i++)
                        {
                            double lat = myShapefile.Polylines[j].Points[i].Y * (Math.PI / 180);
                            double lon = myShapefile.Polylines[j].Points[i].X * (Math.PI / 180);
                            Geodetic point = new Geodetic();
                            point.FromRadians(lat, lon, 0);
                            curSwath.Add(point);
                           
                        }
                        Polylines.Add(curSwath.ToArray());
                    }
                }



            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

        }

        /// <summary>
        /// Builds the KML and writes it under storageLocation, first asking app.ImportField what to
        /// do with the target path. Returns true only when a file was written.
        /// </summary>
        public bool ConvertToKmlFile(Controller app, string storageLocation)
        {
            // Create geDocument structure.
            geDocument document = new geDocument();
            // Create geDateTime structure for swaths.
            geDateTime swathsDate = new geDateTime();
            swathsDate.dateTime = DateTime.UtcNow;
            swathsDate.useUTC = true;
            // Create geFolder structure for swaths.
            geFolder swathsFolder = new geFolder()
            {
                Name = "field",
                Snippet = Name,
                Creator = Creator,
                TimePrimitive = new geTimeStamp(swathsDate)
            };
            swathsFolder.Description = String.Format("<b>{0}:</b> {1}<br>", Controller.GetResourceString("lblName"), swathsFolder.Snippet);
            swathsFolder.Description += String.Format("<b>{0}:</b> {1}<br>", Controller.GetResourceString("lblDate"), ((geTimeStamp)swathsFolder.TimePrimitive).When.dateTime);
            // The area line always shows zero with three decimals; no area is computed for swaths.
            swathsFolder.Description += String.Format("<b>{0}:</b> {1:F3} ha<br>", Controller.GetResourceString("lblArea"), 0f);
            swathsFolder.Description += String.Format("<b>{0}:</b> {1}<br>", Controller.GetResourceString("lblCreatedBy"), swathsFolder.Creator);
            // Add position marker for the swaths.
            geCoordinates swathMarkerCoordinate = convertToKmlCoordinate(Reference);
            gePlacemark swathsMarker = new gePlacemark()
            {
                ID = "0",
                Name = "Reference point",
                Geometry = new gePoint(swathMarkerCoordinate)
            };
            swathsFolder.Features.Add(swathsMarker);
            // The swaths themselves.
            List<geLineString> swaths = convertToLineStrings();
            int swathId = 1;
            foreach (geLineString swath in swaths)
            {
                gePlacemark swathPlacemark = new gePlacemark()
                {
                    ID = swathId.ToString(),
                    Name = String.Format("Reference line {0}", swathId),
                    Geometry = swath
                };
                // Two points make a straight AB line and more points make a curve. A line with
                // fewer points is not added, but swathId still advances, so placemark IDs can skip
                // a number.
                if (swath.Coordinates.Count == 2)
                {
                    swathPlacemark.Description = "AB-line";
                    swathsFolder.Features.Add(swathPlacemark);
                }
                else if (swath.Coordinates.Count > 2)
                {
                    swathPlacemark.Description = "Curve";
                    swathsFolder.Features.Add(swathPlacemark);
                }
                else
                {
                    swathPlacemark.Description = "Do-not-use";
                }
                swathId++;
            }
            document.Features.Add(swathsFolder);
            geKML kml = new geKML(document);

            // Check to see if filename exists.
            int filenameAppender = 0;
            // The output name is the folder name, cleaned by GetCleanFileName, plus .kml.
            string filename = MivatixEnvironment.GetCleanFileName(Name);
            string pathedFilename = Path.Combine(storageLocation, filename + ".kml");
            ImportOption option = app.ImportField(pathedFilename);
            bool proceed = false;
            // Any option other than Overwrite or Copy leaves proceed false, so nothing is written
            // and false is returned.
            switch (option)
            {
                case ImportOption.Overwrite:
                    proceed = true;
                    break;
                case ImportOption.Copy:
                    // Picks the first free name among field(1).kml, field(2).kml and so on, built
                    // from the fixed text field rather than from Name. If the first path does not
                    // exist, the loop is skipped and that path is kept.
                    while (File.Exists(pathedFilename))
                    {
                        pathedFilename = Path.Combine(storageLocation, String.Format("field({0}).kml", ++filenameAppender));
                    }
                    proceed = true;
                    break;
            }
            if (proceed)
            {
                // Write .kml file.
                byte[] kmlSwaths;
                kmlSwaths = kml.ToKML();
                using FileStream outputFile = File.Create(pathedFilename);
                outputFile.Write(kmlSwaths, 0, kmlSwaths.Length);
                outputFile.Close();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Simplifies each polyline with more than two points by Douglas-Peucker at tolerance
        /// 0.000001, then maps every remaining point to a KML coordinate. A reduced curve can end
        /// up with two points and is then labelled an AB-line. Each array needs at least one point,
        /// since subSet[0] is read before the loop.
        /// </summary>
        private List<geLineString> convertToLineStrings()
        {
            List<geLineString> result = new List<geLineString>();
            for (int i = 0; i < Polylines.Count; i++)
            {
                Geodetic[] curPoly = Polylines[i];
                Geodetic[] subSet = curPoly.Length > 2 ? CrsDefs.DouglasPeuckerReduction(curPoly, 0.000001) : curPoly;
                List<geCoordinates> kmlSubset = new List<geCoordinates>();
                geCoordinates coordinate = convertToKmlCoordinate(subSet[0]);
                kmlSubset.Add(coordinate);
                for (int j = 1; j < subSet.Length; j++)
                {
                    coordinate = convertToKmlCoordinate(subSet[j]);
                    kmlSubset.Add(coordinate);
                }
                result.Add(new geLineString(kmlSubset));
            }
            return result;
        }

        /// <summary>
        /// Converts radians back to degrees, with latitude as a 90-degree angle and longitude as a
        /// 180-degree angle, and drops the height. For example, 0.9093 radians gives about 52.1
        /// degrees.
        /// </summary>
        private static geCoordinates convertToKmlCoordinate(Geodetic coordinate)
        {
            double[] radCoordinates = coordinate.ToRadians();
            geCoordinates result = new geCoordinates(new geAngle90(radCoordinates[0] * (180.0 / Math.PI)), new geAngle180(radCoordinates[1] * (180.0 / Math.PI)));
            return result;
        }
    } // End of class swathFile
} //End of Namespace PerceelManager2009.Classes
