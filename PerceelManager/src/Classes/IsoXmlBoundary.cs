/*
 * Loads one field boundary from an ISO XML file. ParseData opens the file named by MyFileInfo,
 * finds the PFD element whose A attribute equals ID, and turns the PNT points under its
 * PLN/LSG[@A='1'] path into a closed Polygon of Geodetic points. Reference comes from a direct PNT
 * child of that PFD when one exists, and otherwise from the centre of the polygon's bounding box.
 * ID must be set before ParseData runs, because it picks the element; ParseInfo reads nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Mivatix.Crs;
using System.Xml;

namespace PerceelManager2009.Classes
{
    public class IsoXmlBoundary : BoundaryFile
    {
        private string id;

        #region Overrides of BoundaryFile
        public override void ParseInfo()
        {
            // Nothing to do here, everything to load is in the Boundary data.
            InfoParsed = true;
        } //End of IsoXmlBoundary.ParseInfo

        public override void ParseData()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(MyFileInfo.FullName);
            if (doc.DocumentElement != null) {
                // Only the first PFD anywhere in the document whose A attribute equals ID is used.
                // With no match, Polygon, Reference and ValidBoundary are left as they were.
                string pfdXpath = string.Format("//PFD[@A='{0}']", ID);
                XmlNode root = doc.SelectSingleNode(pfdXpath);
                if (root != null) {
                    XmlNodeList lines = root.SelectNodes("PLN/LSG[@A='1']/PNT");
                    // With no matching points nothing is set, so ValidBoundary keeps its earlier
                    // value.
                    if (lines.Count > 0) {
                        Polygon = new List<Geodetic>();
                        for (int i = 0; i < lines.Count; i++) {
                            Polygon.Add(ParsePNT(lines[i]));
                        }
                        // Closes the ring: if the last point does not equal the first, a fresh
                        // copy of the first point is appended. For example, A,B,C becomes A,B,C,A,
                        // while A,B,C,A is left as is.
                        if (!Polygon[0].Equals(Polygon[Polygon.Count - 1])) {
                            Polygon.Add(ParsePNT(lines[0]));
                        }

                        XmlNode referenceNode = root.SelectSingleNode("PNT");
                        if (referenceNode != null) {
                            Reference = ParsePNT(referenceNode);
                        } else {
                            // CalculateReference reads Polygon, so it must run after the loop
                            // above has filled it.
                            Reference = CalculateReference();
                        }
                        ValidBoundary = true;
                    }
                }

            }
        }

        /// <summary>
        /// Reads C as latitude, D as longitude and E as height, in degrees and with invariant
        /// culture, so 52.5 always parses with a dot. A missing attribute counts as 0. A
        /// non-numeric value throws FormatException out of ParseData, which does not catch it. The
        /// cast to XmlElement requires the node to be an element.
        /// </summary>
        private static Geodetic ParsePNT(XmlNode node)
        {
            Geodetic result = new Geodetic();
            XmlElement referenceNode = (XmlElement)node;
            Double Lat = 0;
            Double Lon = 0;
            Double Height = 0;

            if (referenceNode.HasAttribute("C")) {
                Lat = Convert.ToDouble(referenceNode.GetAttribute("C"), CultureInfo.InvariantCulture);
            }
            if (referenceNode.HasAttribute("D")) {
                Lon = Convert.ToDouble(referenceNode.GetAttribute("D"), CultureInfo.InvariantCulture);
            }
            if (referenceNode.HasAttribute("E")) {
                Height = Convert.ToDouble(referenceNode.GetAttribute("E"), CultureInfo.InvariantCulture);
            }
            result.FromDegrees(Lat, Lon, Height);
            return result;
        }

        /// <summary>
        /// Returns the centre of the bounding box of Polygon in degrees, computed per axis as min +
        /// (max - min) / 2; for example, latitudes 52.0 and 52.2 give 52.1. The start values are
        /// the far ends of each range, so the first point in Polygon replaces them.
        /// </summary>
        private Geodetic CalculateReference()
        {
            // Min and max for x(Lat), y(Lon) and z(Height)
            double[] min = { 90, 180, 2000000 };
            double[] max = { -90, -180, -2000000 };
            double[] dblVal;

            // find min and max
            foreach (Geodetic geodetic in Polygon) {
                dblVal = geodetic.ToDegrees();
                min[0] = Math.Min(min[0], dblVal[0]);
                min[1] = Math.Min(min[1], dblVal[1]);
                min[2] = Math.Min(min[2], dblVal[2]);
                max[0] = Math.Max(max[0], dblVal[0]);
                max[1] = Math.Max(max[1], dblVal[1]);
                max[2] = Math.Max(max[2], dblVal[2]);
            }
            Geodetic result = new Geodetic();
            //calC inside bound
            double resultlat = min[0] + (max[0] - min[0]) / 2;
            double resultlon = min[1] + (max[1] - min[1]) / 2;
            double resulth = min[2] + (max[2] - min[2]) / 2;
            result.FromDegrees(resultlat, resultlon, resulth);
            return result;
        }
        #endregion

        public override string Name
        {
          get
          {
            return _name;
          }
          set
          {
            _name = value;
          }

        }

        /// <summary>
        /// Selects which PFD element ParseData reads, by matching it against that element's A
        /// attribute.
        /// </summary>
        public string ID
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }

    } //End of class IsoXmlBoundary
} //End of namespace PerceelManager2009.Classes
