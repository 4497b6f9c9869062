/*
 * Reads a boundary shapefile and the dBase file beside it into the BoundaryFile fields. ParseInfo
 * opens the .dbf with the same base name, walks the fixed-width fields of its first record, fills
 * Area and the Created timestamp, and then marks InfoParsed. ParseData loads the shape geometry
 * and accepts it only when it holds exactly one polygon. It converts that polygon's points and
 * bounding-box centre from degrees into Geodetic values in radians. Name is built lazily from the
 * folder path, and parse errors in both methods are written to the console rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mivatix.Crs;
using Mivatix.Shp;

namespace PerceelManager2009.Classes
{
    public class TrimbleBoundary : BoundaryFile
    {
        /// <summary>
        /// Parses the name and area
        /// </summary>
        public override void ParseInfo()
        {
            // get filename part of file info
            string dbaseFilename = Path.GetFileNameWithoutExtension(MyFileInfo.FullName);

            // append dbase extension
            dbaseFilename = Path.Combine(MyFileInfo.DirectoryName, dbaseFilename + ".dbf");

            // AgGPS trimmer file exists?
            if (File.Exists(dbaseFilename))
            {
                // Any failure below, such as a missing record, a short field or an unparsable
                // number, is printed and stops the field walk; fields already handled keep their
                // values.
                try
                {
                    //Parse Dbase file
                    DbaseFile dbFile = new DbaseFile();
                    dbFile.Load(dbaseFilename);

                    // we found the machine
                    Creator = "Trimble";

                    // store field count
                    string[] fieldText = new string[dbFile.FieldCount];

                    System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();
                    // start record position index
                    DbaseFile.Record record = dbFile.Records[0];
                    // The offset starts at 1 because each dBase record begins with a one-byte
                    // deletion flag; fields follow back to back in header order, so each field
                    // starts at the sum of the earlier field lengths.
                    int recordPos = 1;

                    for (int idxField = 0; idxField < dbFile.FieldCount; idxField++)
                    {

                        // get field length
                        int fieldLength = dbFile.Fields[idxField].FieldLength;

                        // get record data
                        fieldText[idxField] = ascii.GetString(record.RecordData, recordPos, fieldLength);

                        // advance position index
                        recordPos += fieldLength;

                        if (dbFile.Fields[idxField].FieldName == "Area")
                        {
                            // convert size to hectares (metric system)
                            Area = float.Parse(fieldText[idxField], System.Globalization.CultureInfo.InvariantCulture) * Constants.M_SQR_TO_HA;
                        }
                        // Date is read at fixed positions as yyyyMMdd and sets Created to
                        // midnight. The Time branch adds to that value, so it relies on Date
                        // coming before Time in the field list; otherwise this assignment replaces
                        // the added time.
                        if (dbFile.Fields[idxField].FieldName == "Date")
                        {
                            DateTime dtime = new DateTime();
                            int year = int.Parse(fieldText[idxField].Substring(0, 4));
                            int month = int.Parse(fieldText[idxField].Substring(4, 2));
                            int day = int.Parse(fieldText[idxField].Substring(6, 2));
                            dtime = new DateTime(year, month, day);
                            Created = dtime;
                        }
                        if (dbFile.Fields[idxField].FieldName == "Time")
                        {
                            // Time is read at fixed offsets as hh:mm:ss followed by am or pm and
                            // converted to 24-hour: 03:45:12pm gives hour 15, 12:30:00am gives
                            // hour 0, and 12 pm stays 12.
                            int hours = int.Parse(fieldText[idxField].Substring(0, 2));
                            int minutes = int.Parse(fieldText[idxField].Substring(3, 2));
                            int seconds = int.Parse(fieldText[idxField].Substring(6, 2));
                            string meridiem = fieldText[idxField].Substring(8, 2);
                            if (meridiem == "pm" && hours < 12)
                                hours += 12;
                            else if (meridiem == "am" && hours == 12)
                                hours = 0;
                            Created = Created.AddHours(hours);
                            Created = Created.AddMinutes(minutes);
                            Created = Created.AddSeconds(seconds);
                        }
                    }
                }
                catch (Exception e)
                {
                    // InfoParsed is still set afterwards, including when no .dbf exists, so
                    // callers see the info as parsed with whatever fields were filled.
                    Console.WriteLine(e.Message);
                }
            }

            // parsed
            InfoParsed = true;
        }

        /// <summary>
        /// Parses the points from the boundary file
        /// </summary>
        public override void ParseData()
        {
            try
            {
                //Parse the shape file
                ShapeFile mShpFile = new ShapeFile();
                mShpFile.Load(MyFileInfo.FullName);

                // is it valid boundary polygon (no holes or outer boundary)?
                if (mShpFile.Polygons.Count == 1)
                {
                    // The centre is the minimum plus half the span on each axis. Box[1] and Box[3]
                    // are used as the Y (latitude) range and Box[0] and Box[2] as the X
                    // (longitude) range, so a Y range of 52.0 to 52.2 gives 52.1 degrees before
                    // conversion to radians.
                    ValidBoundary = true;

                    // calculate the center of the boundary box
                    double centerLat = (mShpFile.Polygons[0].Box[1] + ((mShpFile.Polygons[0].Box[3] - mShpFile.Polygons[0].Box[1]) / 2)) * Constants.DEG2RAD;
                    double centerLon = (mShpFile.Polygons[0].Box[0] + ((mShpFile.Polygons[0].Box[2] - mShpFile.Polygons[0].Box[0]) / 2)) * Constants.DEG2RAD;

                    // make it the reference
                    Reference = new Geodetic();
                    Reference.FromRadians(centerLat, centerLon, 0);

                    // create polygon list in radians
                    Polygon = new List<Geodetic>();

                    for (int i = 0; i < mShpFile.Polygons[0].Points.Length; i++)
                    {
                        // Points hold longitude in X and latitude in Y, in degrees; each point is
                        // converted to radians with zero height, and the shapefile's point order
                        // is kept.
                        double lat = mShpFile.Polygons[0].Points[i].Y * Constants.DEG2RAD;
                        double lon = mShpFile.Polygons[0].Points[i].X * Constants.DEG2RAD;

                        Geodetic newItem = new Geodetic();
                        newItem.FromRadians(lat, lon, 0);
                        Polygon.Add(newItem);
                    }

                }
                else
                {
                    // With zero or several polygons, ValidBoundary and Polygon are left unchanged.
                    Console.WriteLine("Invalid polygon file");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        // property override
        public override string Name
        {
            get
            {
                // only create the name when not created yet
                if (string.IsNullOrEmpty(_name))
                {
                    // extract the fieldname from path
                    string[] splitDir = MyFileInfo.DirectoryName.Split(Path.DirectorySeparatorChar);
                    // The last folder is the base name, prefixed by its parent when the path has
                    // more than two parts. For example, C:\Farm\North becomes Farm_North_boundary
                    // once spaces are replaced by underscores.
                    _name = splitDir[splitDir.Length - 1];
                    if (splitDir.Length > 2)
                    {
                        _name = splitDir[splitDir.Length - 2] + " " + _name;
                    }
                    _name += " boundary";   // word boundary
                    _name = _name.Replace(' ', '_');
                }
                return _name;
            }
            set
            {
                // Setting null or empty makes the next get derive the name from the path again.
                _name = value;
            }
        }
    }
}
