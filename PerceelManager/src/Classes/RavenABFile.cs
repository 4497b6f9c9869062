/*
 * Reads and writes a fixed-layout binary track file (named .ab by ToRavenFile) and exports its
 * track as KML. ParseData must run first: one pass reads the point count stored at byte 57680, and
 * a second pass reads that many latitude/longitude pairs from byte 80 and sets Reference to the
 * centre of their bounding box. ToKmlFile turns Reference and the thinned track into a KML folder
 * and lets the Controller choose to overwrite, copy or skip. ToRavenFile writes the same binary
 * layout back, plus a companion .id text file. Coords, CoordsCount and Reference are the state
 * these methods share.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Mivatix.Crs;
using Mivatix.Kml;

#endregion


namespace PerceelManager2009.Classes
{
    public class RavenABFile
    {
        #region Fields (4)

        /// <summary>
        /// Source file; it must be set before ParseData or JobName, since both dereference it.
        /// </summary>
        public FileInfo MyFileInfo;
        public Geodetic Reference;
        /// <summary>
        /// Point count read by ParseData's first pass; it keeps its previous value (0 by default)
        /// if the file ends before byte 57680. ToKmlFile labels the line an AB-line only when this
        /// is exactly 2.
        /// </summary>
        public int CoordsCount;
        /// <summary>
        /// Track points in stored order; null until ParseData succeeds, and set back to null when
        /// ParseData catches an exception.
        /// </summary>
        public List<Geodetic> Coords;
        public string Creator = "Raven device";

        #endregion Fields

        #region Properties (1)

        public string JobName
        {
            // A file named North.ab gives North; the same name is used for the KML file.
            get { return Path.GetFileNameWithoutExtension(MyFileInfo.Name); }
        }

        /// <summary>
        /// Written as DisplayName into the .id file by ToRavenFile.
        /// </summary>
        public string Name;

        #endregion Properties

        #region Methods (4)

        // Public Methods (4) 

        public void ParseData()
        {
            try
            {
                // First pass steps through the file 8 bytes at a time only to reach offset 57680,
                // where ToRavenFile puts the count: after the 80-byte header and the 57600-byte
                // area for 3600 points of 16 bytes each.
                using (BinaryReader reader = new BinaryReader(File.Open(MyFileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    for (int i = 0; i < (int)reader.BaseStream.Length; i += 8)
                    {
                        if (i == 57680) //number of tracking coordinates
                        {
                            byte[] b = new byte[4];
                            b = reader.ReadBytes(4);
                            CoordsCount = BitConverter.ToInt32(b, 0);
                            // Leaves the pass as soon as the count is read; nothing after it is
                            // needed here.
                            break;
                        }
                        else
                        {
                            reader.ReadDouble();
                        }

                    }
                }

                // Second pass reopens the file from offset 0, because the count must be known
                // before the points at offset 80 can be read.
                using (BinaryReader reader = new BinaryReader(File.Open(MyFileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    for (int i = 0; i < (int)reader.BaseStream.Length; )
                    {
                        if (i == 80) //start of coordinates
                        {
                            Coords = new List<Geodetic>();
                            // Sentinels far outside any degree value, so the first point sets both
                            // the minimum and the maximum.
                            double latMin = 2000000;
                            double lonMin = 2000000;
                            double latMax = -2000000;
                            double lonMax = -2000000;
                            for (int d = 0; d < CoordsCount; d++)
                            {
                                double lat = BitConverter.ToDouble(reader.ReadBytes(8), 0);
                                latMin = Math.Min(latMin, lat);
                                latMax = Math.Max(latMax, lat);
                                double lon = BitConverter.ToDouble(reader.ReadBytes(8), 0);
                                lonMin = Math.Min(lonMin, lon);
                                lonMax = Math.Max(lonMax, lon);
                                // Keeps the offset in step with the 16 bytes just read, so the
                                // outer loop resumes after the last point and reads the remaining
                                // doubles to the end.
                                i += 16;
                                Geodetic geo = new Geodetic();
                                // Points are stored in degrees, unlike the header reference, which
                                // ToRavenFile writes in radians.
                                geo.FromDegrees(lat, lon, 0.0);
                                Coords.Add(geo);
                            }
                            //calculat the center of all lat/lon
                            double center_lat = (latMin + (latMax - latMin) / 2) * Constants.DEG2RAD;
                            // Midpoint of the bounding box, not the mean of the points: latitudes
                            // 52.0 and 52.2 give 52.1 degrees, which is then converted to radians.
                            double center_lon = (lonMin + (lonMax - lonMin) / 2) * Constants.DEG2RAD;

                            //make the reference point in the middle of all tracking points
                            Reference = new Geodetic();
                            // The reference in the file header is not read; Reference is
                            // recomputed from the points.
                            Reference.FromRadians(center_lat, center_lon, 0.0);
                        }
                        else
                        {
                            reader.ReadDouble();
                            i += 8;
                        }
                        
                    }
                }
            }
            catch (Exception ex)
            {
                // Any read error, such as an EndOfStreamException from a short file, is only
                // printed to the console.
                Console.WriteLine(ex.Message);
                Coords = null; // not read whole: no field to convert
            }
        }

        /// <summary>
        /// Builds a one-folder KML document and writes it under storageLocation. It returns true
        /// only when a file was written, and it needs ParseData to have filled Coords and
        /// Reference.
        /// </summary>
        public bool ToKmlFile(Controller app, string storageLocation)
        {
            geDocument kmlDocument = new geDocument();
            geDateTime date = new geDateTime() { dateTime = DateTime.UtcNow, useUTC = true };

            //###### FIELD ####
            geFolder fieldFld = new geFolder
                                    {
                                        Name = "field",
                                        Snippet = JobName,
                                        Creator = Creator,
                                        TimePrimitive = new geTimeStamp(date)
                                    };
            // The description is HTML built from localized labels. The area line shows 0.000 ha
            // because no area is computed here.
            fieldFld.Description = string.Format("<b>{0}:</b> {1}<br>", Controller.GetResourceString("lblName"), fieldFld.Snippet);
            fieldFld.Description += string.Format("<b>{0}:</b> {1}<br>", Controller.GetResourceString("lblDate"), ((geTimeStamp)fieldFld.TimePrimitive).When.dateTime);
            fieldFld.Description += string.Format("<b>{0}:</b> {1:F3} ha<br>", Controller.GetResourceString("lblArea"), 0f);
            fieldFld.Description += string.Format("<b>{0}:</b> {1}<br>", Controller.GetResourceString("lblCreatedBy"), fieldFld.Creator);

            //--------------- REFERENCE POINT --------------
            geCoordinates referencePoint = convertToKmlCoordinate(Reference);
            gePlacemark referencePointPlacemark = new gePlacemark
                                   {
                                       ID = "0", 
                                       Name = "Reference point", 
                                       Geometry = new gePoint(referencePoint)
                                   };
            fieldFld.Features.Add(referencePointPlacemark);

            //------------- TRACKED LINE -------------
            List<geLineString> lines = convertToLineStrings();
            // Only the first line string is used; convertToLineStrings returns a list holding a
            // single one.
            gePlacemark referenceLinePlacemark = new gePlacemark
                                   {
                                       ID = "1", 
                                       Name = "Reference line 1", 
                                       Geometry = lines[0],
                                       Description = CoordsCount == 2 ? "AB-line" : "Curve"
                                   };
            fieldFld.Features.Add(referenceLinePlacemark);

            kmlDocument.Features.Add(fieldFld);

            geKML kmlFile = new geKML(kmlDocument);

            //------------ PERFORM FILE OUPUT --------------
            int copyNumber = 0;
            string kmlPath =  Path.Combine(storageLocation, String.Format("{0}.kml", JobName));

            // The Controller decides what happens to the target path. Overwrite keeps it, Copy
            // picks a free name, and any other answer writes nothing.
            ImportOption result = app.ImportField(kmlPath);

            bool writeToFile = false;

            switch (result)
            {
                case ImportOption.Overwrite:
                    writeToFile = true;
                    break;
                case ImportOption.Copy:
                    // Tries JobName(1).kml, JobName(2).kml and so on. If North.kml and
                    // North(1).kml exist, the file becomes North(2).kml; if the plain name is free
                    // it is used unchanged.
                    while (File.Exists(kmlPath))
                    {
                        kmlPath = Path.Combine(storageLocation, String.Format("{0}({1}).kml", JobName,++copyNumber));
                    }
                    writeToFile = true;
                    break;
                default:
                    break;
            }

            if (writeToFile)
            {
                byte[] data = kmlFile.ToKML();
                using FileStream file = File.Create(kmlPath);
                file.Write(data, 0, data.Length);
                file.Close();
                return true;
            }

            return false;
        }
           
        /// <summary>
        /// Writes Coords and Reference as an .ab file in the layout ParseData reads, plus an .id
        /// text file with the same base name. It returns true whenever no exception is thrown.
        /// </summary>
        public bool ToRavenFile(string path, string fileName)
        {
            // The file has room for 3600 points; any points beyond that are dropped.
            int coordinateCount = Math.Min(Coords.Count, 3600);
            // Coordinate type is 1 for two or fewer points and 2 for more: 2 points give 1, 50
            // points give 2.
            int espgType = coordinateCount > 2 ? 2 : 1;
            string raveFilePath = Path.Combine(path, fileName + ".ab");

            // FileMode.Create replaces an existing file. The header below totals 80 bytes: 4+4,
            // four 8-byte fields, 4+4, three 8-byte reference values and 8 reserved.
            using (BinaryWriter writeAB = new BinaryWriter(File.Open(raveFilePath, FileMode.Create)))
            {
                writeAB.Write(BitConverter.GetBytes(4));                            //version_number
                writeAB.Write(new byte[] { 0, 0, 0, 0 });                           //ABLinesleD
                writeAB.Write(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 });               //approachin
                writeAB.Write(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 });               //abOffset
                writeAB.Write(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 });               //nonABswat
                writeAB.Write(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 });               //rightSide
                writeAB.Write(BitConverter.GetBytes(espgType));                     //coordinateType
                writeAB.Write(new byte[] { 0, 0, 0, 0 });                           //elipsoidAlti
                // The reference is stored in radians, while the points below are stored in
                // degrees.
                writeAB.Write(BitConverter.GetBytes(Reference.ToRadians()[0]));     //Reference lat
                writeAB.Write(BitConverter.GetBytes(Reference.ToRadians()[1]));     //Reference lon
                writeAB.Write(BitConverter.GetBytes(Reference.ToRadians()[2]));     //H
                writeAB.Write(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 });               //reserved

                for (int i = 0; i < coordinateCount; i++)
                {
                    writeAB.Write(BitConverter.GetBytes(Coords[i].ToDegrees()[0])); //latitude
                    writeAB.Write(BitConverter.GetBytes(Coords[i].ToDegrees()[1])); //longitude
                }

                //filler
                writeAB.Write(new byte[57600 - (coordinateCount * 16)]); //fill the rest of the possible 3600/AB tracked coordinates;
                // The filler pads the point area to 57600 bytes, so the count always lands at
                // offset 80 + 57600 = 57680, where ParseData reads it.
                writeAB.Write(BitConverter.GetBytes(coordinateCount));  //number of coordinates
                writeAB.Write(new byte[] { 0, 0, 0, 0 });               //??? 4byte
                writeAB.Write(BitConverter.GetBytes(0d));               //lastright
                writeAB.Write(BitConverter.GetBytes(0d));               //lastleft
                writeAB.Write(BitConverter.GetBytes(0d));               //trace alti
                writeAB.Write(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 });   //reserved

                writeAB.Close();
            }

            //.id file
            string rFile = Path.Combine(path, fileName + ".id");
            using (StreamWriter objSw = new StreamWriter(rFile))
            {
                objSw.WriteLine("[FileData]");
                objSw.WriteLine("Comment=");
                objSw.WriteLine("DisplayName={0}", Name);
                // A new GUID is generated on every call, so rewriting the same field produces a
                // different GUID.
                objSw.WriteLine("GUID={" + Guid.NewGuid() + "}");
                objSw.WriteLine("OriginationID=-1");
                objSw.WriteLine("Type=4");
                objSw.Close();
            }

            return true;
        }

        #endregion Methods

        #region Helper(s)
        /// <summary>
        /// Converts to KML degrees by way of ToRadians and RAD2DEG, keeping the height as a float.
        /// </summary>
        private static geCoordinates convertToKmlCoordinate(Geodetic coordinate)
        {
            double[] geoposition = coordinate.ToRadians();

            geCoordinates geoCo = new geCoordinates(new geAngle90 (geoposition[0] * Constants.RAD2DEG), 
                                                           new geAngle180(geoposition[1] * Constants.RAD2DEG), 
                                                           Convert.ToSingle(geoposition[2]));
            return geoCo;
        }

        /// <summary>
        /// Needs at least one point, because element 0 is read directly; an empty Coords makes that
        /// index throw.
        /// </summary>
        private List<geLineString> convertToLineStrings()
        {
            List<geLineString> geLsList = new List<geLineString>();

            Geodetic[] coordinates = Coords.ToArray();

            // Douglas-Peucker thinning with tolerance 1E-06 runs only for more than two points.
            // One or two points pass through unchanged, so a two-point AB line stays intact.
            Geodetic[] ramerDouglasPeuckerReduction = coordinates.Length > 2 ? CrsDefs.DouglasPeuckerReduction(coordinates, 1E-06) : coordinates;

            List<geCoordinates> gpList = new List<geCoordinates>();

            geCoordinates geoPoint;
            geoPoint = convertToKmlCoordinate(ramerDouglasPeuckerReduction[0]);
            gpList.Add(geoPoint);

            for (int i = 1; i < ramerDouglasPeuckerReduction.Length; i++)
            {
                geoPoint = convertToKmlCoordinate(ramerDouglasPeuckerReduction[i]);
                gpList.Add(geoPoint);
            }

            geLsList.Add(new geLineString(gpList));

            return geLsList;
        }
        #endregion
    }
}
