/*
 * Reads a key=value Raven settings file and exports its reference point and straight A-B line as
 * KML. The file is loaded lazily into iniDictionary on the first key lookup, and Created,
 * IsABLine, getReferenceCoordinate and getABLine all read through iniReadValue. ConvertToKmlFile
 * builds a folder with a reference-point placemark and a two-point line placemark. It then asks
 * the Controller whether to overwrite, copy or skip, and writes the file accordingly. MyFileInfo
 * must be set before any property or conversion is used.
 */
#region

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Mivatix.Crs;
using Mivatix.Kml;

#endregion

namespace PerceelManager2009.Classes
{
    public class RavenIniFile
    {
        #region Fields (2)

        public FileInfo MyFileInfo;

        /// <summary>
        /// Maps each key to its raw, untrimmed value; filled by loadDictionary.
        /// </summary>
        private readonly Dictionary<string, string> iniDictionary;

        #endregion Fields

        #region Properties (2)

        public DateTime Created
        {
            get
            {
                DateTime created = DateTime.MinValue;
                string value = iniReadValue("open.time.1");
                // The value is expected as a timestamp, then '*', then more text; without a '*',
                // Created stays DateTime.MinValue.
                string[] parts = (value ?? string.Empty).Split('*');

                if (parts.Length > 1)
                {
                    // The format ends with a space, so the text before '*' must include it. A
                    // failed parse also leaves MinValue.
                    DateTime.TryParseExact(
                        parts[0], "yyyy/MM/dd HH:mm:ss ", CultureInfo.InvariantCulture, 
                        DateTimeStyles.None, out created);
                }

                return created;
            }
        }

        public bool IsABLine
        {
            get
            {
                string pattern = iniReadValue("swath.pattern");
                // Case-sensitive exact match; a missing key gives false.
                return pattern != null && pattern.Equals("STRAIGHT");
            }
        }

        public string JobName
        {
            get { return Path.GetFileNameWithoutExtension(MyFileInfo.Name); }
        }

        #endregion Properties

        #region Constructors (1)

        public RavenIniFile()
        {
            iniDictionary = new Dictionary<string, string>();
        }

        #endregion Constructors

        #region Methods (5)

        // Public Methods (1) 

        public bool ConvertToKmlFile(Controller app, string storageLocation)
        {
            // Same output and overwrite/copy handling as RavenABFile.ToKmlFile, except the line is
            // always the A-B pair read from the settings.
            geDocument kmlDocument = new geDocument();
            geDateTime date = new geDateTime() { dateTime = DateTime.UtcNow, useUTC = true };

            //###### FIELD ####
            geFolder fieldFld = new geFolder
            {
                Name = "field",
                Snippet = JobName,
                Creator = "Raven device",
                TimePrimitive = new geTimeStamp(date)
            };
            fieldFld.Description = string.Format("<b>{0}:</b> {1}<br>", 
                Controller.GetResourceString("lblName"), fieldFld.Snippet);
            fieldFld.Description += string.Format("<b>{0}:</b> {1}<br>", 
                Controller.GetResourceString("lblDate"), 
                ((geTimeStamp)fieldFld.TimePrimitive).When.dateTime);
            // Area is shown as 0.000 ha because no area is computed from the settings.
            fieldFld.Description += string.Format("<b>{0}:</b> {1:F3} ha<br>", 
                Controller.GetResourceString("lblArea"), 0f);
            fieldFld.Description += string.Format("<b>{0}:</b> {1}<br>", 
                Controller.GetResourceString("lblCreator"), 
                fieldFld.Creator);

            //--------------- REFERENCE POINT --------------
            gePlacemark referencePointPlacemark = new gePlacemark
            {
                ID = "0",
                Name = "Reference point",
                Geometry = new gePoint(getReferenceCoordinate())
            };
            fieldFld.Features.Add(referencePointPlacemark);

            //------------- TRACKED LINE -------------
            gePlacemark referenceLinePlacemark = new gePlacemark
            {
                ID = "1",
                Name = "Reference line 1",
                Description = "AB-line",
                Geometry = getABLine()
            };
            fieldFld.Features.Add(referenceLinePlacemark);

            kmlDocument.Features.Add(fieldFld);

            geKML kmlFile = new geKML(kmlDocument);

            //------------ PERFORM FILE OUPUT --------------
            int copyNumber = 0;
            string kmlPath = Path.Combine(storageLocation,string.Format("{0}.kml", JobName));

            // Copy picks the first free name, such as JobName(1).kml. Any answer other than
            // Overwrite or Copy writes nothing and returns false.
            ImportOption result = app.ImportField(kmlPath);

            bool writeToFile = false;

            switch (result)
            {
                case ImportOption.Overwrite:
                    writeToFile = true;
                    break;
                case ImportOption.Copy:
                    while (File.Exists(kmlPath))
                    {
                        kmlPath = Path.Combine(storageLocation,string.Format("{0}({1}).kml", JobName, ++copyNumber));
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
        // Private Methods (4) 

        static geCoordinates convertToKmlCoordinate(Geodetic geodetic)
        {
            // Returns latitude and longitude only; the height from ToRadians is not carried into
            // this KML coordinate.
            double[] localGPSCoordinate = geodetic.ToRadians();

            geCoordinates geoCo = new geCoordinates(
                new geAngle90(localGPSCoordinate[0] * Constants.RAD2DEG),
                new geAngle180(localGPSCoordinate[1] * Constants.RAD2DEG));

            return geoCo;
        }

        private void loadDictionary()
        {
            string iniPath = Path.Combine(MyFileInfo.DirectoryName, MyFileInfo.Name);
            // Reads the whole file at once; combining DirectoryName with Name gives back the full
            // path.
            string[] lines = File.ReadAllLines(iniPath);

            foreach (string line in lines)
            {
                if (!string.IsNullOrEmpty(line))
                {
                    string[] chunks = line.Split('=');
                    // Only lines with exactly one '=' are kept, so a value containing '=' is
                    // dropped. Keys are not trimmed, so "a = b" stores the key "a ".
                    if (chunks.Length == 2)
                    {
                        // The first occurrence of a key wins; later duplicates are ignored.
                        if (!iniDictionary.ContainsKey(chunks[0]))
                        {
                            iniDictionary.Add(chunks[0], chunks[1]);
                        }
                    }
                }
            }

        }

        private string iniReadValue(string Key)
        {
            // Loads on the first lookup. If the file yields no entries, every lookup reads the
            // file again.
            if (iniDictionary.Count == 0)
            {
                loadDictionary();
            }
            string value;
            // Missing keys return null.
            iniDictionary.TryGetValue(Key, out value);
            return value;
        }

        private geCoordinates getReferenceCoordinate()
        {
            // Values are parsed with the invariant culture, so '.' is the decimal separator. A
            // missing key passes null, and double.Parse throws.
            double latitude = double.Parse(iniReadValue("navmath.ref.lat"), CultureInfo.InvariantCulture);
            double longitude = double.Parse(iniReadValue("navmath.ref.lon"), CultureInfo.InvariantCulture);
            double altitude = double.Parse(iniReadValue("navmath.ref.alt"), CultureInfo.InvariantCulture);

            Geodetic geoRef = new Geodetic();
            // The stored values are treated as radians.
            geoRef.FromRadians(latitude, longitude, altitude);

            return convertToKmlCoordinate(geoRef);
        }

        private geLineString getABLine()
        {
            // The A and B endpoints are also read as radians, and the line runs from A to B.
            double latitude = double.Parse(iniReadValue("swath.alat"), CultureInfo.InvariantCulture);
            double longitude = double.Parse(iniReadValue("swath.alon"), CultureInfo.InvariantCulture);

            Geodetic geoStart = new Geodetic();
            geoStart.FromRadians(latitude, longitude, 0.0);

            latitude = double.Parse(iniReadValue("swath.blat"), CultureInfo.InvariantCulture);
            longitude = double.Parse(iniReadValue("swath.blon"), CultureInfo.InvariantCulture);

            Geodetic geoEnd = new Geodetic();
            geoEnd.FromRadians(latitude, longitude, 0.0);

            List<geCoordinates> lineCoord = new List<geCoordinates>();

            geCoordinates coord = convertToKmlCoordinate(geoStart);
            lineCoord.Add(coord);

            coord = convertToKmlCoordinate(geoEnd);
            lineCoord.Add(coord);

            geLineString abLine = new geLineString(lineCoord);

            return abLine;
        }

        #endregion Methods
    }
}
