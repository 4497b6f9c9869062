/*
 * Loads a field boundary from a shapefile. ParseInfo only checks that a .dbf with the same base
 * name, next to the file, loads; it then sets Creator to fixed text and Created to the file's last
 * write time. ParseData reads the shape geometry once and needs exactly one polygon. From it,
 * ParseData builds Reference from the centre of the bounding box and Polygon from the first ring,
 * both in radians. Name falls back to the file name without extension.
 */
using System;
using System.Collections.Generic;
using Mivatix.Crs;
using Mivatix.Shp;
using System.IO;

namespace PerceelManager2009.Classes
{
    public class ShapefileBoundary : BoundaryFile
    {
        private bool isDataParsed = false;
        #region Overrides of BoundaryFile
        public override void ParseInfo()
        {
            string fileName = Path.GetFileNameWithoutExtension(MyFileInfo.FullName);
            string dbfFile = Path.Combine(MyFileInfo.DirectoryName, fileName + ".dbf");
            // Without a .dbf, or when the .dbf fails to load, Creator and Created stay unset, yet
            // InfoParsed is still set.
            if (File.Exists(dbfFile))
            {
                try
                {
                    DbaseFile dbf = new DbaseFile();
                    dbf.Load(dbfFile);
                    Creator = "External user";
                    Created = MyFileInfo.LastWriteTime;

                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            InfoParsed = true;
        } //End of ShapefileBoundary.ParseInfo

        public override void ParseData()
        {
            if (isDataParsed) return; //We have only see 1 shapefile containing all data.
            try
            {
                ShapeFile myShapefile = new ShapeFile();
                myShapefile.Load(MyFileInfo.FullName);
                // Files with zero or several polygons leave ValidBoundary unchanged and only print
                // a message.
                if (myShapefile.Polygons.Count == 1)
                {
                    ValidBoundary = true;
                    // calculate middle of boundary
                    double midB = (myShapefile.Polygons[0].Box[1] + ((myShapefile.Polygons[0].Box[3] - myShapefile.Polygons[0].Box[1]) / 2)) * (Math.PI / 180);
                    double midL = (myShapefile.Polygons[0].Box[0] + ((myShapefile.Polygons[0].Box[2] - myShapefile.Polygons[0].Box[0]) / 2)) * (Math.PI / 180);
                    Reference = new Geodetic();
                    Reference.FromRadians(midB, midL, 0);
                    if (Reference.IsValid)
                    {
                        // Parts[1] is the index where the second part starts, so only the points
                        // of the first part are copied. With one part, the whole Points array is
                        // used.
                        int endIndex = myShapefile.Polygons[0].NumParts > 1 ? myShapefile.Polygons[0].Parts[1] : myShapefile.Polygons[0].Points.Length;
                        Polygon = new List<Geodetic>();
                        for (int i = 0; i < endIndex; i++)
                        {
                            double lat = myShapefile.Polygons[0].Points[i].Y * (Math.PI / 180);
                            double lon = myShapefile.Polygons[0].Points[i].X * (Math.PI / 180);
                            Geodetic point = new Geodetic();
                            point.FromRadians(lat, lon, 0);

                            Polygon.Add(point);
                        }
                    }
                    else
                    {
                        ValidBoundary = false;
                    }
                }
                else
                {
                    Console.WriteLine("Invalid polygon file");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            // Set even after an exception, so a failed file is not read again on later calls.
            isDataParsed = true;
        } //End of ShapefileBoundary.ParseData
        #endregion

        public override string Name
        {
            get
            {
                if (string.IsNullOrEmpty(_name))
                {
                    _name = Path.GetFileNameWithoutExtension(MyFileInfo.FullName);
                }
                return _name;
            }
            set
            {
                _name = value;
            }
        }
    }
} //End of namespace PerceelManager2009.Classes
