/*
 * Reads a KML wayline export, keeps its straight (type 0) and curved (type 3) guidance lines that
 * are longer than MIN_AB_LENGTH, and writes them as a new KML field document. ParseData loads
 * MyFileInfo and walks the XML through ParseCoordinates to fill Lines. It then turns each stored
 * point array into a geLineString in LineStrings. Both lists are created only in ParseData, so it
 * must run before ConvertToKmlFile. ConvertToKmlFile builds a folder holding a reference point at
 * the centre of the bounding box of all kept points and one placemark per usable line string, then
 * writes the file under the job name once the controller agrees.
 */
using System;
using System.Collections.Generic;
using Mivatix.Kml;
using System.Xml;
using System.IO;
using Mivatix.Crs;
using Mivatix.Common;
using System.Windows.Forms;
using System.Globalization;

namespace PerceelManager2009.Classes
{
    public class FendtFile
    {
        /// <summary>
        /// An AB line or curve whose end points are not more than 20 apart, as measured by
        /// CrsDefs.Distance2D, is dropped and counted in NumberOfLinesIgnored.
        /// </summary>
        private const int MIN_AB_LENGTH = 20;
        public FileInfo MyFileInfo;
        private Geodetic Reference;
        //To guarantee that the reference-directions is in the same order as in the .kml
        private List<Geodetic[]> Lines;
        /// <summary>
        /// Built by ParseData from Lines in the same order, one line string per entry, and read by
        /// ConvertToKmlFile.
        /// </summary>
        public System.Collections.Generic.List<geLineString> LineStrings;
        /// <summary>
        /// Written as the folder's Creator and shown in its HTML description.
        /// </summary>
        public string Creator = "Fendt device";


        /// <summary>
        /// Returns true when the KML was written, and false when the controller's answer is neither
        /// Overwrite nor Copy. JobName is read several times here, and each read loads the source
        /// file again.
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

            // The description is an HTML fragment of bold label and value rows. The area is always
            // formatted from 0 with three decimals, so it shows as 0.000 ha.
            field.Description = string.Format("<b>{0}</b> {1}<br>", Controller.GetResourceString("lblName"), field.Snippet);
            field.Description += string.Format("<b>{0}</b> {1}<br>", Controller.GetResourceString("lblDate"), ((geTimeStamp)field.TimePrimitive).When.dateTime);
            field.Description += string.Format("<b>{0}</b> {1:F3} ha<br>", Controller.GetResourceString("lblArea"),    0);
            field.Description += string.Format("<b>{0}</b> {1}<br>", Controller.GetResourceString("lblCreatedBy"), field.Creator);



            // Placemark 0 is the reference point: the midpoint of the bounding box of every point
            // in Lines.
            gePlacemark pm = new gePlacemark()
            {
                ID = "0",
                Name = "Reference point",
                Geometry = new gePoint(getReferenceCoordinate())
            };

            field.Features.Add(pm);



            // count advances for every line string, including those that are not added, so each ID
            // and name number matches the position in LineStrings, starting at 1.
            int count = 1;
            foreach (geLineString ls in LineStrings)
            {
                pm = new gePlacemark()
                {
                    ID = count.ToString(),
                    Name = string.Format("Reference line {0}", count),
                    Geometry = ls

                };

                // Two coordinates make a straight AB line and more make a curve. A string with
                // fewer than two gets a description but is never added to the folder.
                if (ls.Coordinates.Count == 2)
                {
                    pm.Description = "AB-line";
                    field.Features.Add(pm);
                }
                else if (ls.Coordinates.Count > 2)
                {
                    pm.Description = "Curve";
                    field.Features.Add(pm);
                }
                else
                { 
                    pm.Description = "Do-not-use"; 
                }

                count++;
            }

            doc.Features.Add(field);           
            
            geKML myKML = new geKML(doc);
            int iCounter = 0;
            // If JobName is null, string.Format leaves the name part empty.
            string destFile = Path.Combine(storageLocation, string.Format("{0}.kml", JobName));

            // The controller decides what happens to the target path. Any option other than
            // Overwrite or Copy leaves bContinue false, and nothing is written.
            ImportOption opt = app.ImportField(destFile);
            bool bContinue = false;

            //Ask if overwrite exitsting file
            switch (opt)
            {
                case ImportOption.Overwrite:
                    bContinue = true;
                    break;
                case ImportOption.Copy:
                    // Copy picks the first free numbered name: with Field.kml and Field(1).kml
                    // present, the file becomes Field(2).kml.
                    while (File.Exists(destFile))
                        destFile = Path.Combine(storageLocation, string.Format("{0}({1}).kml", JobName, ++iCounter));

                    bContinue = true;
                    break;
            }

            if (bContinue)
            {
                // The whole document is serialized to bytes first. File.Create then creates or
                // replaces destFile, and the bytes are written in one call.
                byte[] kml = myKML.ToKML();
                using FileStream fs = System.IO.File.Create(destFile);
                fs.Write(kml, 0, kml.Length);
                fs.Close();
                return true;
            }
            else
                return false;
        }

        

        //Parsing the file
        public void ParseData()
        {
            // Both lists are recreated here, so calling ParseData again replaces earlier results
            // instead of appending to them.
            Lines = new List<Geodetic[]>();
            LineStrings = new List<geLineString>();
            
            XmlDocument document = new XmlDocument();
            // With no resolver, external resources that the document refers to are not fetched
            // while it loads.
            document.XmlResolver = null;
            document.Load(MyFileInfo.FullName);

            XmlNodeList nodeList = document.ChildNodes;
            // The counter is reset before parsing, so it reflects only this file's dropped lines.
            NumberOfLinesIgnored = 0;

            // Parsing starts at the document's top-level nodes and recurses until it meets
            // Placemark elements.
            ParseCoordinates(nodeList);

            foreach (Geodetic[] coords in Lines)
            {
                ConvertGeodeticToLineString(coords);
            }
        }


        /// <summary>
        /// Recursively finds Placemark elements without looking inside them for nested ones. For
        /// each placemark it reads a WaylineType from ExtendedData, then the LineString
        /// coordinates. The type only applies if its child comes before the LineString, because
        /// nLineType is checked at the moment the coordinates are reached.
        /// </summary>
        private void ParseCoordinates(XmlNodeList nodeList)
        {
            foreach (XmlNode n in nodeList)
            {
                if (n.Name == "Placemark")
                {
                    //Check if a0 or SimpleData-start
                    int nLineType = 1;
                    // nLineType starts at 1, so a placemark without a WaylineType matches neither
                    // branch below and is skipped.
                    if (n.FirstChild != null)
                    {
                        foreach (XmlNode c in n.ChildNodes)
                        {
                            if (c.Name == "ExtendedData")
                            {
                                foreach (XmlNode cChild in c.ChildNodes)
                                {

                                    // Any ExtendedData child whose XML mentions WaylineType sets
                                    // the type. int.Parse throws on non-numeric text, and that
                                    // exception leaves ParseData.
                                    if (cChild.OuterXml.Contains("WaylineType"))
                                    {
                                        nLineType = int.Parse(cChild.InnerText);
                                    }
                                }
                            }
                            else if (c.Name == "LineString")
                            {
                                foreach (XmlNode x in c.ChildNodes)
                                {
                                    if (x.Name == "coordinates")
                                    {
                                        if (nLineType == 0) //AB-Line
                                        {
                                            // Spaces are removed and the text is split on
                                            // newlines. Entry 0 is skipped, so A and B are the
                                            // first two lines after the leading line break.
                                            string inner = x.FirstChild.Value;
                                            inner = inner.Replace(" ", string.Empty); //Fix: 20-08-2016 space for alpha 45 version 2.10 AB character in kml 
                                            string[] coordArray = inner.Split('\n');

                                            // Each entry is longitude,latitude[,altitude] as in
                                            // KML. Only the first two fields are read, with the
                                            // invariant culture so that a dot is the decimal
                                            // separator.
                                            string[] str = coordArray[1].Split(',');
                                            Geodetic[] coords = new Geodetic[2];
                                            // The actual calculation
                                            coords[0].Longitude = Convert.ToDouble(str[0], CultureInfo.InvariantCulture);
                                            coords[0].Latitude = Convert.ToDouble(str[1], CultureInfo.InvariantCulture);

                                            str = coordArray[2].Split(',');
                                            coords[1].Longitude = Convert.ToDouble(str[0], CultureInfo.InvariantCulture);
                                            coords[1].Latitude = Convert.ToDouble(str[1], CultureInfo.InvariantCulture);

                                            // The AB line is kept only if the distance between A
                                            // and B is greater than MIN_AB_LENGTH.
                                            double dLength = CrsDefs.Distance2D(coords[0], coords[1]);
                                            if (dLength > MIN_AB_LENGTH)
                                            {
                                                Lines.Add(coords);    
                                            }
                                            else
                                            {
                                                NumberOfLinesIgnored += 1;
                                            }
                                           

                                        }
                                        else if (nLineType == 3)
                                        {
                                            string inner = x.FirstChild.Value;
                                            inner = inner.Replace(" ", string.Empty); //Fix: 20-08-2016 space for alpha 45 version 2.10 AB character in kml 
                                            string[] coordArray = inner.Split('\n');

                                            // The first and last split entries are skipped. For
                                            // example, a leading line break, three coordinate
                                            // lines and a trailing line break split into five
                                            // entries, giving dim = 3.
                                            int dim = coordArray.Length - 2;

                                            Geodetic[] coords = new Geodetic[dim];
                                            // The actual calculation
                                            for (int i = 1; i < coordArray.Length - 1; i++)
                                            {

                                                string[] str = coordArray[i].Split(',');
                                                coords[i - 1].Longitude = Convert.ToDouble(str[0], CultureInfo.InvariantCulture);
                                                coords[i - 1].Latitude = Convert.ToDouble(str[1], CultureInfo.InvariantCulture);
                                            }

                                            // For a curve, only the straight distance between its
                                            // first and last points is checked, not the length
                                            // along the path.
                                            double dLength = CrsDefs.Distance2D(coords[0], coords[dim-1]);
                                            if (dLength > MIN_AB_LENGTH)
                                            {
                                                // Kept curves are reduced with Douglas-Peucker at
                                                // tolerance 1e-06 before they are stored, so Lines
                                                // holds the reduced points.
                                                Geodetic[] simplePoints = CrsDefs.DouglasPeuckerReduction(coords, 1e-06);
                                                Lines.Add(simplePoints);
                                            }
                                            else
                                            {
                                                NumberOfLinesIgnored += 1;
                                            }

                                        }
                                    }

                                }
                            }

                        }
                    }

                }
                else
                {
                    //Iterate under level if no placemark found
                    ParseCoordinates(n.ChildNodes);
                }
            }
        }
        /// <summary>
        /// Wraps each Geodetic point into a KML coordinate, with longitude in the 180-bounded angle
        /// and latitude in the 90-bounded one. Point order is kept, and the resulting line string
        /// is appended to LineStrings.
        /// </summary>
        private void ConvertGeodeticToLineString(Geodetic[] coords)
        {

            List<geCoordinates> geCoords = new List<geCoordinates>();

            foreach (Geodetic geo in coords)
            {
                geCoordinates geCoord = new geCoordinates();
                geAngle180 a180 = new geAngle180();
                a180.Value = geo.Longitude; //Long
                geCoord.Longitude = a180;
                geAngle90 a90 = new geAngle90();
                a90.Value = geo.Latitude; // Lat
                geCoord.Latitude = a90;
                geCoords.Add(geCoord);
            }
            

            geLineString ls = new geLineString(geCoords);
            LineStrings.Add(ls);

        }
        /// <summary>
        /// Returns the centre of the latitude and longitude bounding box over every kept point. The
        /// bounds start inverted so that the first point sets all four. With no points they stay
        /// inverted, and the midpoints are 90 + (-180)/2 = 0 and 180 + (-360)/2 = 0.
        /// </summary>
        private geCoordinates getReferenceCoordinate()
        {


            double south = 90;
            double north = -90;
            double west = 180;
            double east = -180;

            foreach (Geodetic[] coords in Lines)
            {
                foreach (Geodetic coord in coords)
                {
                    double lat = coord.Latitude;
                    if (lat < south)
                        south = lat;

                    if (lat > north)
                        north = lat;

                    double lng = coord.Longitude;

                    if (lng < west)
                        west = lng;

                    if (lng > east)
                        east = lng;

                }
            }
            // Example: latitudes from 52.0 to 52.2 give 52.0 + 0.2/2 = 52.1.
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


        //Properties       
        public string JobName
        {
            get
            {
                // Loads the whole file on every read and returns the cleaned text of the first
                // kml/Document/name element, or null if there is none.
                XmlDocument document = new XmlDocument();
                document.XmlResolver = null;
                document.Load(MyFileInfo.FullName);
                XmlNodeList nodeList = document.ChildNodes;

                foreach (XmlNode n in nodeList)
                {
                    if (n.Name == "kml")
                    {
                        foreach (XmlNode c in n.ChildNodes)
                        {
                            if (c.Name == "Document")
                            {
                                foreach (XmlNode d in c.ChildNodes)
                                {
                                    if (d.Name == "name")
                                    {
                                        // Only the first text child of name is used.
                                        // GetCleanFileName turns it into the base of the output
                                        // file name.
                                        return MivatixEnvironment.GetCleanFileName(d.FirstChild.Value);

                                    }                                    
                                }
                            }
                        }
                    }
                }
                return null;
            }
        }

        private int numberOfLinesIgnored;
        /// <summary>
        /// Set to 0 at the start of ParseData and increased by one for each AB line or curve
        /// dropped as too short.
        /// </summary>
        public int NumberOfLinesIgnored
        {
            get { return numberOfLinesIgnored; }
            private set { numberOfLinesIgnored = value; }
        }
  
    }
}
