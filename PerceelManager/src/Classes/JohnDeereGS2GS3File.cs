/*
 * Reads an XML setup export for one field, counts its ABLine elements and writes each usable one
 * as a straight reference line in a new KML field document. Every property and helper opens
 * MyFileInfo again with a forward-only XmlReader over an ISO-8859-1 StreamReader, so nothing is
 * cached between calls and MyFileInfo must be set first. ConvertToKmlFile asks
 * getReferenceCoordinate for the centre of all A and B points and uses RefCount to loop over the
 * lines, fetching each one through getABLine by position. It writes the file only when at least
 * one line is longer than MIN_AB_LENGTH and the controller agrees.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Mivatix.Kml;
using System.Xml;
using System.IO;
using Mivatix.Crs;
using Mivatix.Common;
using System.Windows.Forms;
using System.Globalization;

namespace PerceelManager2009.Classes
{
    public class JohnDeereGS2GS3File
    {
        /// <summary>
        /// The A and B points must be more than 20 apart, as measured by CrsDefs.Distance2D, for an
        /// AB line to be exported.
        /// </summary>
        private const int MIN_AB_LENGTH = 20;
        public FileInfo MyFileInfo;
        public string Creator = "John Deere Display";



        //Properties
        public string JobName
        {
            get
            {
                // Takes the attribute at index 3 of the first rcdsetup:Field element, so the
                // result depends on attribute order. Invalid file-name characters become
                // underscores; for example, "North/East" becomes "North_East".
                using (StreamReader st = new StreamReader(MyFileInfo.FullName, Encoding.GetEncoding("ISO-8859-1")))
                {
                    XmlReader reader = XmlReader.Create(st);

                    reader.ReadToFollowing("rcdsetup:Field");
                    reader.MoveToAttribute(3);
                    string s = reader.Value;

                    return String.Join("_", s.Split(System.IO.Path.GetInvalidFileNameChars()));
                }


            }
        }

        public DateTime Created
        {
            get
            {
                // Reads attribute index 0 of the first rcdsetup:Field element as an XML date-time
                // and converts it to local time.
                using (StreamReader st = new StreamReader(MyFileInfo.FullName, Encoding.GetEncoding("ISO-8859-1")))
                {

                    XmlReader reader = XmlReader.Create(st);
                    reader.ReadToFollowing("rcdsetup:Field");
                    reader.MoveToAttribute(0);
                    return XmlConvert.ToDateTime(reader.Value, System.Xml.XmlDateTimeSerializationMode.Local);
                }
            }
        }




        /// <summary>
        /// Returns false without writing when the file has no ABLine elements, when none of them
        /// gives a line longer than MIN_AB_LENGTH, or when the controller's answer is neither
        /// Overwrite nor Copy.
        /// </summary>
        public bool ConvertToKmlFile(Controller app, string storageLocation)
        {
            geDocument doc = new geDocument();

            // FeatureType geReferencePoint
            geDateTime dt = new geDateTime() { dateTime = DateTime.UtcNow, useUTC = true };

            geFolder field = new geFolder()
            {
                Name = "field",
                Snippet = JobName,
                Creator = this.Creator,
                TimePrimitive = new geTimeStamp(dt)
            };

            // Unlike FendtFile, each label ends in a colon. The area is always formatted from 0,
            // so it shows as 0.000 ha.
            field.Description = string.Format("<b>{0}:</b> {1}<br>", Controller.GetResourceString("lblName"), field.Snippet);
            field.Description += string.Format("<b>{0}:</b> {1}<br>", Controller.GetResourceString("lblDate"), ((geTimeStamp)field.TimePrimitive).When.dateTime);
            field.Description += string.Format("<b>{0}:</b> {1:F3} ha<br>", Controller.GetResourceString("lblArea"), 0);
            field.Description += string.Format("<b>{0}:</b> {1}<br>", Controller.GetResourceString("lblCreatedBy"), field.Creator);


            // The reference point is computed from every ABLine, including ones later rejected as
            // too short.
            gePlacemark pm = new gePlacemark()
            {
                ID = "0",
                Name = "Reference point",
                Geometry = new gePoint(getReferenceCoordinate())
            };

            field.Features.Add(pm);


            // RefCount reads the whole file again, and its value sets how many line positions are
            // tried below.
            int refCount = RefCount;

            if (refCount == 0) return false;

            int countRef = 1;

            // Each getABLine call reads the whole file again to find line r. isValid is reset to
            // false before each call.
            for (int r = 0; r < refCount; r++)
            {
                bool isValid = false;
                pm = new gePlacemark()
                {
                    ID = countRef.ToString(),
                    Name = string.Format("Reference line {0}", countRef),
                    Description = "AB-line",
                    Geometry = getABLine(r, ref isValid)
                };

                // countRef advances only for kept lines, so IDs and names stay consecutive from 1,
                // and a rejected line leaves no gap.
                if (isValid)
                {
                    field.Features.Add(pm);
                    countRef++;
                }


            }
            if (countRef == 1) return false; // no valid reference line

            doc.Features.Add(field);

            geKML myKML = new geKML(doc);
            int iCounter = 0;

            // JobName reads the file again here.
            string destFile = Path.Combine(storageLocation, string.Format("{0}.kml", JobName));

            ImportOption opt = app.ImportField(destFile);
            bool bContinue = false;

            //Ask if overwrite exitsting file
            switch (opt)
            {
                case ImportOption.Overwrite:
                    bContinue = true;
                    break;
                case ImportOption.Copy:
                    // Copy picks the first free numbered name: with Field.kml present, the file
                    // becomes Field(1).kml.
                    while (File.Exists(destFile))
                        destFile = Path.Combine(storageLocation, string.Format("{0}({1}).kml", JobName, ++iCounter));

                    bContinue = true;
                    break;
            }

            if (bContinue)
            {
                // The document is serialized first, then File.Create creates or replaces destFile
                // with those bytes.
                byte[] kml = myKML.ToKML();
                using FileStream fs = System.IO.File.Create(destFile);
                fs.Write(kml, 0, kml.Length);
                fs.Close();
                return true;
            }
            else
                return false;

        }


        /// <summary>
        /// Finds the id-th ABLine element that has attributes (0-based) and reads the next APoint
        /// and BPoint after it, taking attribute 0 as latitude and 1 as longitude. isValid is set
        /// only on that path. If parsing throws, isValid keeps the caller's value and the line
        /// string has no coordinates, because points are added only after both are read.
        /// </summary>
        private geLineString getABLine(int id, ref bool isValid)
        {
            List<geCoordinates> geCoords = new List<geCoordinates>();

            using (StreamReader st = new StreamReader(MyFileInfo.FullName, Encoding.GetEncoding("ISO-8859-1")))
            {
                XmlReader reader = XmlReader.Create(st);

                int count = 0;
                while (reader.Read())
                {
                    if (reader.Name.Equals("ABLine"))
                    {
                        // Only the start tag carries attributes, so the closing tag of the same
                        // element is not counted as a second line, and an ABLine without
                        // attributes is never counted.
                        if (reader.AttributeCount > 0)
                        {
                            if (count == id)
                            {
                                try
                                {
                                    Geodetic[] coords = new Geodetic[2];

                                    reader.ReadToFollowing("rcdscbase:APoint");
                                    reader.MoveToAttribute(0);
                                    coords[0].Latitude = Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture);
                                    reader.MoveToAttribute(1);
                                    coords[0].Longitude = Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture);

                                    reader.ReadToFollowing("rcdscbase:BPoint");
                                    reader.MoveToAttribute(0);
                                    coords[1].Latitude = Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture);
                                    reader.MoveToAttribute(1);
                                    coords[1].Longitude = Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture);

                                    double dLength = CrsDefs.Distance2D(coords[0], coords[1]);
                                    isValid = dLength > MIN_AB_LENGTH;

                                    geCoordinates geCoord = convertToKmlCoordinate(coords[0]);
                                    geCoords.Add(geCoord);
                                    geCoord = convertToKmlCoordinate(coords[1]);
                                    geCoords.Add(geCoord);
                                }
                                catch { /*Not able to parse coordinates*/ }
                            }
                            count++;
                        }
                    }
                    // Moves the reader from any attribute back to its element before the next
                    // Read; on other nodes it has no effect.
                    reader.MoveToElement();
                }
            }
            return new geLineString(geCoords);
        }



        /// <summary>
        /// Walks every ABLine that has attributes, widens the bounding box with its A and B points,
        /// then returns the box centre. A parse failure skips the rest of that line but keeps any
        /// bounds it already set. With no readable points, the inverted start bounds give a centre
        /// of 0, 0.
        /// </summary>
        private geCoordinates getReferenceCoordinate()
        {

            double south = 90;
            double north = -90;
            double west = 180;
            double east = -180;
            double latitude;

            using (StreamReader st = new StreamReader(MyFileInfo.FullName, Encoding.GetEncoding("ISO-8859-1")))
            {
                XmlReader reader = XmlReader.Create(st);
                while (reader.Read())
                {
                    if (reader.Name.Equals("ABLine"))
                    {
                        if (reader.AttributeCount > 0)
                        {
                            try
                            {

                                reader.ReadToFollowing("rcdscbase:APoint");
                                reader.MoveToAttribute(0);
                                latitude = Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture);

                                if (latitude < south)
                                    south = latitude;

                                if (latitude > north)
                                    north = latitude;


                                reader.MoveToAttribute(1);
                                double longitude = Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture);

                                if (longitude < west)
                                    west = longitude;

                                if (longitude > east)
                                    east = longitude;

                                //Second point
                                reader.ReadToFollowing("rcdscbase:BPoint");
                                reader.MoveToAttribute(0);
                                latitude = Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture);

                                if (latitude < south)
                                    south = latitude;

                                if (latitude > north)
                                    north = latitude;


                                reader.MoveToAttribute(1);
                                longitude = Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture);

                                if (longitude < west)
                                    west = longitude;

                                if (longitude > east)
                                    east = longitude;

                            }
                            catch { /*Not able to parse coordinates*/ }


                        }
                    }
                    reader.MoveToElement();
                }
            }
            // Example: longitudes 4.8 and 5.2 give 4.8 + 0.4/2 = 5.0.
            double lats = south + (north - south) / 2;
            double lngs = west + (east - west) / 2;

            return convertToKmlCoordinate(new Geodetic() { Latitude = lats, Longitude = lngs });
        }



        /// <summary>
        /// Converts through the radians array and back to degrees. The first element goes into the
        /// 90-bounded angle and the second into the 180-bounded one.
        /// </summary>
        private static geCoordinates convertToKmlCoordinate(Geodetic coordinate)
        {
            double[] radians = coordinate.ToRadians();

            geCoordinates geCoord = new geCoordinates(
                new geAngle90(radians[0] * 180.0 / Math.PI),
                new geAngle180(radians[1] * 180.0 / Math.PI));


            return geCoord;
        }

        public int RefCount
        {
            get
            {
                // Counts ABLine start tags that have attributes, using the same rule getABLine
                // uses to number them, so every index below RefCount names one of those elements.
                using (StreamReader st = new StreamReader(MyFileInfo.FullName, Encoding.GetEncoding("ISO-8859-1")))
                {
                    int refCount = 0;
                    XmlReader reader = XmlReader.Create(st);
                    while (reader.Read())
                    {
                        if (reader.Name.Equals("ABLine"))
                        {
                            if (reader.AttributeCount > 0)
                            {
                                refCount++;
                            }
                        }
                        reader.MoveToElement();
                    }
                    return refCount;
                }
            }
        }



    }
}
