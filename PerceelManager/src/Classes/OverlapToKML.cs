/*
 * Converts an overlap data XML file into a KML file that shows the overlapping coverage as filled
 * polygons next to the boundary lines of a field taken from another KML file. All the work runs
 * inside the constructor. It reads the field's description and its LineString nodes, then
 * parseOverlapDataFile fills area and polygons from the source. createGoogleEarthFile then writes
 * the destination file and calls the element builders, which read those fields. So the builders
 * must run only after parsing, and copyField rewrites the shared description field as it goes.
 */
using System;
using System.IO;
using System.Xml;
using System.Globalization;

namespace PerceelManager2009.Classes
{
    public sealed class OverlapToKML
    {
        /// <summary>
        /// Plain coordinate pair; after convertToPointD, X holds a longitude and Y a latitude in
        /// degrees, matching the lon,lat order written by createLinearRingElement.
        /// </summary>
        public struct PointD
        {
            public double X, Y;
        }
        /// <summary>
        /// One closed ring of points; parseOverlapDataFile makes the last entry a copy of the
        /// first.
        /// </summary>
        public struct PolygonData
        {
            public PointD[] Coordinates;
        }

        /// <summary>
        /// Radians-to-degrees factor, about 57.2958, applied because the source coordinates are
        /// read as radians.
        /// </summary>
        private const double RAD2DEG = 180.0 / Math.PI;

        /// <summary>
        /// Overlap area in hectares as text, set by parseOverlapDataFile and shown in the coverage
        /// description.
        /// </summary>
        private string area;
        /// <summary>
        /// Folder description from the field file; copyField replaces its Dutch labels with English
        /// ones before copying it into the output.
        /// </summary>
        private string description;
        private PolygonData[] polygons;

        private readonly KMLField field;
        private readonly string sourceFile;
        private readonly string destFileName;

        /// <summary>
        /// LineString nodes of the field file, whose inner XML copyField copies into the field
        /// boundary placemark.
        /// </summary>
        private readonly XmlNodeList operationList;

        /// <summary>
        /// Constructing the object does the whole conversion and writes DestFileName; nothing is
        /// written when parsing reports failure. Field.Path must point to a file with a
        /// kml/Document/Folder/description element, or reading InnerXml from the missing node
        /// throws.
        /// </summary>
        public OverlapToKML(string SourceFile, string DestFileName, KMLField Field)
        {
            field = Field;

            sourceFile = SourceFile;
            destFileName = DestFileName;

            XmlDocument fieldDoc = new XmlDocument();
            // With no resolver, the loader does not fetch external DTDs or entities referenced by
            // the field file.
            fieldDoc.XmlResolver = null;
            fieldDoc.Load(field.Path);

            description = fieldDoc.SelectSingleNode("kml/Document/Folder/description").InnerXml;
            // The leading // lets this match a kml element at any depth, not only as the document
            // root.
            operationList = fieldDoc.SelectNodes("//kml/Document/Folder/Placemark/LineString");

            // Parsing has to come first because the builders called by createGoogleEarthFile read
            // area and polygons.
            bool success = parseOverlapDataFile();
            if (!success)
                return;

            createGoogleEarthFile();
        }

        /// <summary>
        /// Reads the overlap area and each polygon from the source file; no branch returns false,
        /// so it either returns true or throws.
        /// </summary>
        private bool parseOverlapDataFile()
        {
            XmlDocument overlapDocument = new XmlDocument();
            overlapDocument.XmlResolver = null;
            overlapDocument.Load(sourceFile);

            // The area is divided by 10000 and rounded to three decimals, e.g. 12345.6 gives
            // 1.235, and is later shown with ' ha'. It is parsed with invariant culture but turned
            // into text with the current culture, so its decimal separator follows that culture.
            area = Math.Round(Convert.ToDouble(overlapDocument.SelectSingleNode("//scu/overlapArea").InnerText, CultureInfo.InvariantCulture) / 10000, 3).ToString();

            XmlNodeList polygonNodes = overlapDocument.SelectNodes("//scu/polygon");

            polygons = new PolygonData[polygonNodes.Count];

            for (int i = 0; i < polygonNodes.Count; ++i)
            {
                // Each polygon node needs coordsLeft and coordsRight children holding
                // space-separated 'x,y' pairs.
                string coordsLeft = polygonNodes[i].SelectSingleNode("coordsLeft").InnerText;
                string coordsRight = polygonNodes[i].SelectSingleNode("coordsRight").InnerText;

                string[] partsLeft = coordsLeft.Split(' ');
                string[] partsRight = coordsRight.Split(' ');

                // The last split element is dropped, which expects a trailing space: 'a b c '
                // splits into four entries and gives len 3.
                int len = partsLeft.Length - 1;

                string[] parts = new string[2 * len];
                // Only the first len entries of the right side are reversed. The ring therefore
                // runs out along the left edge and back along the right edge. The right side needs
                // at least len entries or Reverse throws.
                Array.Reverse(partsRight, 0, len);
                Array.Copy(partsLeft, parts, len);
                Array.Copy(partsRight, 0, parts, len, len);

                polygons[i] = new PolygonData();
                // One extra slot holds the closing point: len 3 gives 6 parsed points plus a copy
                // of the first, 7 in all.
                polygons[i].Coordinates = new PointD[2 * len + 1];

                int p = 0;
                for (; p < parts.Length; p++)
                {
                    polygons[i].Coordinates[p] = convertToPointD(parts[p]);
                }
                // After the loop p equals parts.Length, the last index, so the ring ends where it
                // started.
                polygons[i].Coordinates[p] = polygons[i].Coordinates[0];
            }
            return true;
        }

        /// <summary>
        /// Writes an empty kml root to the destination and reloads it. It then adds one Document
        /// holding name, snippet, style, field boundary, coverage and logo in that order, and saves
        /// the file again.
        /// </summary>
        private void createGoogleEarthFile()
        {
            //maak het bestand aan
            using FileStream fs = File.Create(destFileName);

            //sla het bestand op
            XmlDocument document = new XmlDocument();
            document.AppendChild(document.CreateXmlDeclaration("1.0", "utf-8", null));
            document.AppendChild(document.CreateElement("kml"));

            document.Save(fs);
            // The stream is closed here, before the using scope ends, so the reader below can open
            // the same file.
            fs.Close();

            // laad een nieuwe reader met whitespace > none
            XmlTextReader reader = new XmlTextReader(destFileName);
            // Reloading with whitespace handling set to none leaves no whitespace text nodes in
            // the tree that is built on.
            reader.WhitespaceHandling = WhitespaceHandling.None;

            document.Load(reader);
            reader.Close();


            //lees het document en bouw het document dynamisch op...
            XmlElement root = document.DocumentElement;

            // Stops without adding content if the reloaded file has no document element.
            if (root == null)
                return;

            XmlElement kmlDocument = document.CreateElement("Document");

            XmlElement el = document.CreateElement("name");
            el.InnerText = field.Name;
            kmlDocument.AppendChild(el);

            el = document.CreateElement("snippet");
            el.InnerText = "Overlap Data SBGuidance";
            kmlDocument.AppendChild(el);

            // The id set on this style is what the coverage placemark refers to through its
            // styleUrl.
            kmlDocument.AppendChild(createStyleElement(document));
            kmlDocument.AppendChild(copyField(document));
            kmlDocument.AppendChild(createMultiGeometry(document));
            kmlDocument.AppendChild(createLogo(document));


            root.AppendChild(kmlDocument);

            document.Save(destFileName);
        }

        /// <summary>
        /// Builds the shared style for the coverage polygons, with the id that createMultiGeometry
        /// references as #sh_overlap. The bytes are written in the order b0, b3, b2, b1, so 95,
        /// 255, 128, 0 gives '5fff8000'. KML reads such a value as alpha, blue, green and red
        /// pairs, and line and fill get the same value.
        /// </summary>
        private XmlNode createStyleElement(XmlDocument document)
        {
            byte b0 = 95, b1 = 0, b2 = 128, b3 = 255;

            XmlElement style = document.CreateElement("Style");
            style.SetAttribute("id", "sh_overlap");

            XmlElement lineStyle = document.CreateElement("LineStyle");
            XmlElement el = document.CreateElement("color");
            el.InnerText = string.Format("{0:x2}{1:x2}{2:x2}{3:x2}", b0, b3, b2, b1);

            lineStyle.AppendChild(el);
            el = document.CreateElement("width");
            el.InnerText = "1";
            lineStyle.AppendChild(el);

            style.AppendChild(lineStyle);

            XmlElement polyStyle = document.CreateElement("PolyStyle");
            el = document.CreateElement("color");
            el.InnerText = string.Format("{0:x2}{1:x2}{2:x2}{3:x2}", b0, b3, b2, b1);
            polyStyle.AppendChild(el);

            style.AppendChild(polyStyle);

            return style;
        }

        /// <summary>
        /// Builds a screen overlay holding an image. overlayXY and screenXY at 0,1 in fraction
        /// units pin the image's top-left corner to the screen's top-left corner, and size 0.1
        /// scales it to a tenth of the screen in each direction.
        /// </summary>
        private XmlNode createLogo(XmlDocument doc)
        {
            XmlElement screenOverlay = doc.CreateElement("ScreenOverlay");
            screenOverlay.SetAttribute("id", "MIVATIX - Precision farming");

            XmlElement name = doc.CreateElement("name");
            name.InnerText = "SBGuidance Logo";
            screenOverlay.AppendChild(name);

            //MAKE A LOGO
            name = doc.CreateElement("color");
            name.InnerText = "caffffff";
            screenOverlay.AppendChild(name);

            name = doc.CreateElement("Icon");
            name.InnerXml = "<href>http://images.example/Logo_MIVATIX-raven.png</href>";
            screenOverlay.AppendChild(name);

            name = doc.CreateElement("overlayXY");
            name.SetAttribute("x", "0");
            name.SetAttribute("y", "1");
            name.SetAttribute("xunits", "fraction");
            name.SetAttribute("yunits", "fraction");
            screenOverlay.AppendChild(name);

            name = doc.CreateElement("screenXY");
            name.SetAttribute("x", "0");
            name.SetAttribute("y", "1");
            name.SetAttribute("xunits", "fraction");
            name.SetAttribute("yunits", "fraction");
            screenOverlay.AppendChild(name);

            name = doc.CreateElement("rotationXY");
            name.SetAttribute("x", "0.1");
            name.SetAttribute("y", "0.1");
            name.SetAttribute("xunits", "fraction");
            name.SetAttribute("yunits", "fraction");
            screenOverlay.AppendChild(name);

            name = doc.CreateElement("size");
            name.SetAttribute("x", "0.1");
            name.SetAttribute("y", "0.1");
            name.SetAttribute("xunits", "fraction");
            name.SetAttribute("yunits", "fraction");
            screenOverlay.AppendChild(name);

            return screenOverlay;
        }

        /// <summary>
        /// Builds a second screen overlay for a legend image, with its top-left corner on the left
        /// screen edge at 35 percent of the screen height; a KML size of 0 keeps the image's own
        /// size.
        /// </summary>
        private XmlNode createLegenda(XmlDocument doc)
        {
            XmlElement screenOverlay = doc.CreateElement("ScreenOverlay");
            screenOverlay.SetAttribute("id", "Color Legend");

            XmlElement name = doc.CreateElement("name");
            name.InnerText = "Color Legend";
            screenOverlay.AppendChild(name);

            name = doc.CreateElement("color");
            name.InnerText = "caffffff";
            screenOverlay.AppendChild(name);

            name = doc.CreateElement("Icon");
            name.InnerXml = "<href>http://images.example/MIVATIX_Legenda.png</href>";
            screenOverlay.AppendChild(name);

            name = doc.CreateElement("overlayXY");
            name.SetAttribute("x", "0");
            name.SetAttribute("y", "1");
            name.SetAttribute("xunits", "fraction");
            name.SetAttribute("yunits", "fraction");
            screenOverlay.AppendChild(name);

            name = doc.CreateElement("screenXY");
            name.SetAttribute("x", "0");
            name.SetAttribute("y", "0.35");
            name.SetAttribute("xunits", "fraction");
            name.SetAttribute("yunits", "fraction");
            screenOverlay.AppendChild(name);

            name = doc.CreateElement("rotationXY");
            name.SetAttribute("x", "0.5");
            name.SetAttribute("y", "0.5");
            name.SetAttribute("xunits", "fraction");
            name.SetAttribute("yunits", "fraction");
            screenOverlay.AppendChild(name);

            name = doc.CreateElement("size");
            name.SetAttribute("x", "0");
            name.SetAttribute("y", "0");
            name.SetAttribute("xunits", "fraction");
            name.SetAttribute("yunits", "fraction");
            screenOverlay.AppendChild(name);

            return screenOverlay;
        }

        /// <summary>
        /// Builds the coverage placemark. It holds a description with the source file's last write
        /// time in dd-MM-yy H:mm:ss and the area, the shared style, and one Polygon per parsed
        /// polygon inside a MultiGeometry.
        /// </summary>
        private XmlNode createMultiGeometry(XmlDocument doc)
        {
            XmlElement placemark = doc.CreateElement("Placemark");

            XmlElement el = doc.CreateElement("name");
            el.InnerText = "Coverage";
            placemark.AppendChild(el);

            el = doc.CreateElement("description");
            string text = "<![CDATA[<b>Date: </b>" + File.GetLastWriteTime(sourceFile).ToString("dd-MM-yy H:mm:ss") + "<br><b>Area: </b>" + area + " ha]]>";
            el.InnerText = text;
            placemark.AppendChild(el);

            el = doc.CreateElement("styleUrl");
            el.InnerText = "#sh_overlap";
            placemark.AppendChild(el);

            XmlElement multiGeometry = doc.CreateElement("MultiGeometry");

            int i = 0;
            for (; i < polygons.Length; i++)
            {
                // Each polygon is passed by ref, so the struct itself is not copied for the call.
                multiGeometry.AppendChild(createPlacemarkElement(doc, ref polygons[i]));
            }

            placemark.AppendChild(multiGeometry);
            return placemark;
        }


        /// <summary>
        /// Wraps one ring as the outer boundary of a KML Polygon; tessellate 1 lets its edges
        /// follow the terrain.
        /// </summary>
        private XmlNode createPlacemarkElement(XmlDocument document, ref PolygonData polygon)
        {
            XmlElement geoPolygon = document.CreateElement("Polygon");

            XmlElement el = document.CreateElement("tessellate");
            el.InnerText = "1";
            geoPolygon.AppendChild(el);

            XmlElement el2 = document.CreateElement("outerBoundaryIs");
            el2.AppendChild(createLinearRingElement(document, ref polygon));
            geoPolygon.AppendChild(el2);

            return geoPolygon;
        }
        /// <summary>
        /// Writes each point as 'lon,lat,0 ' with a space after every tuple, including the last.
        /// The R format with invariant culture keeps full precision and a '.' separator, so X 5.5
        /// and Y 52.1 give '5.5,52.1,0 '.
        /// </summary>
        private XmlNode createLinearRingElement(XmlDocument document, ref PolygonData polygon)
        {
            XmlElement element = document.CreateElement("LinearRing");
            XmlElement node = document.CreateElement("coordinates");

            node.InnerText = "";
            for (int i = 0; i < polygon.Coordinates.Length; i++)
            {
                string lat = polygon.Coordinates[i].Y.ToString("R", CultureInfo.InvariantCulture);
                string lon = polygon.Coordinates[i].X.ToString("R", CultureInfo.InvariantCulture);
                node.InnerText += string.Format("{0},{1},0 ", lon, lat);
            }
            element.AppendChild(node);
            return element;
        }


        /// <summary>
        /// Builds the field boundary placemark from three parts: the field description with its
        /// labels translated, a line style of its own, and a copy of every LineString from the
        /// field file.
        /// </summary>
        private XmlNode copyField(XmlDocument doc)
        {
            XmlElement placemark = doc.CreateElement("Placemark");

            XmlElement el = doc.CreateElement("name");
            el.InnerText = "Field Boundary";
            placemark.AppendChild(el);

            el = doc.CreateElement("description");

            try
            {
                // Each label is replaced wherever its text occurs, including inside longer words
                // or values.
                description = description.Replace("Naam", "Name");
                description = description.Replace("Datum", "Date");
                description = description.Replace("Oppervlakte", "Area");
                description = description.Replace("Aanmaker", "Creator");
            }
            catch
            {
            }

            el.InnerText = description;
            placemark.AppendChild(el);

            el = doc.CreateElement("Style");
            XmlElement el2 = doc.CreateElement("LineStyle");
            XmlElement el3 = doc.CreateElement("color");

            byte b0 = 255, b1 = 255, b2 = 0x00, b3 = 0x00;
            // Uses the same b0, b3, b2, b1 order as createStyleElement, so 255, 0, 0, 255 gives
            // 'ff0000ff', paired with a width of 2.
            el3.InnerText = string.Format("{0:x2}{1:x2}{2:x2}{3:x2}", b0, b3, b2, b1);
            el2.AppendChild(el3);
            el3 = doc.CreateElement("width");
            el3.InnerText = "2";
            el2.AppendChild(el3);
            el.AppendChild(el2);

            placemark.AppendChild(el);
            el = doc.CreateElement("MultiGeometry");

            for (int i = 0; i < operationList.Count; i++)
            {
                XmlElement l = doc.CreateElement("LineString");
                // Only the inner XML is copied, so the new element belongs to this document while
                // attributes on the source LineString are not carried over.
                l.InnerXml = operationList[i].InnerXml;
                el.AppendChild(l);
            }
            placemark.AppendChild(el);
            return placemark;
        }


        /// <summary>
        /// Parses an 'x,y' string with invariant culture and converts both values from radians to
        /// degrees. For example, '0.5,0.9' gives X 28.648 and Y 51.566. Any third value is ignored,
        /// and fewer than two values throw.
        /// </summary>
        private static PointD convertToPointD(string coord)
        {
            PointD tmp = new PointD();
            string[] parts = coord.Split(',');
            tmp.X = double.Parse(parts[0], CultureInfo.InvariantCulture) * RAD2DEG;
            tmp.Y = double.Parse(parts[1], CultureInfo.InvariantCulture) * RAD2DEG;
            return tmp;
        }
    }
}
