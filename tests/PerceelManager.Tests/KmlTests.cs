/*
 * Builds KML documents with the Mivatix.Kml object model, serialises them with geKML.ToKML and
 * reloads the bytes as an XmlDocument. The assertions then use the XPaths of the program's readers
 * and exporters, named in the comments above each group. The first test builds a complete field
 * with operations and a raster. The second checks how timestamps of each DateTime kind and HTML
 * descriptions come back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Mivatix.Kml;
using Xunit;

namespace PerceelManager.Tests
{
    public class KmlTests
    {
        static XmlDocument Load(geDocument document)
        {
            var xml = new XmlDocument();
            // GetString keeps a UTF-8 byte order mark as U+FEFF, and LoadXml rejects text that
            // starts with it, so it is trimmed first.
            xml.LoadXml(System.Text.Encoding.UTF8.GetString(new geKML(document).ToKML()).TrimStart('\uFEFF'));
            return xml;
        }

        /// <summary>
        /// Arguments are latitude then longitude, while the written KML puts longitude first.
        /// </summary>
        static geCoordinates C(double lat, double lon) => new geCoordinates(new geAngle90(lat), new geAngle180(lon));

        [Fact]
        public void FieldWrittenIsFieldTheProgramLists()
        {
            // as BoundaryFile.ConvertToKmlFile and MiniGISFile.GenerateMainKmlFile build it
            var now = new geDateTime { dateTime = DateTime.UtcNow, useUTC = true };
            var field = new geFolder { Name = "field", Snippet = "Akker 1", Creator = "MIVATIX", TimePrimitive = new geTimeStamp(now), Description = "<b>Name:</b> Akker 1<br>" };
            // The area is stored as text in invariant format, "12.345", and read back as a float.
            field.Properties.Add(new geProperty("area", 12.345.ToString("F3", CultureInfo.InvariantCulture)));
            field.Features.Add(new gePlacemark { ID = "0", Name = "Reference point", Geometry = new gePoint(C(52.1234567, 5.7654321)) });
            // A longitude of -0.00001 checks that the writer does not fall back to exponent
            // notation: the line below expects "-0.00001,52.2,0" and not "-1E-05".
            field.Features.Add(new gePlacemark { ID = "1", Name = "Reference line 1", Description = "AB-line", Geometry = new geLineString(new List<geCoordinates> { C(52.1, 5.1), C(52.2, -0.00001) }) });
            field.Features.Add(new gePlacemark { ID = "2", Name = "Reference line 2", Description = "Curve", Geometry = new geLineString(new List<geCoordinates> { C(52.2, 5.2), C(52.3, 5.3), C(52.4, 5.2) }) });
            var operations = new geFolder { Name = "operations" };
            // The assertion at the end expects this mode to appear in operationMode as the integer
            // value of geOperationModeEnum.GuidanceLine.
            operations.Features.Add(new geOperation { ID = "1", Name = "GUIDANCE LINE", Creator = "UNKNOWN", TimePrimitive = new geTimeStamp(now), OperationMode = geOperationModeEnum.OPERATION_TRACK_ONLY, ReferenceIds = new List<int> { 2 }, Locked = true, WorkWidth = new geWorkWidth { Machine = 3, Pattern = new gePattern() } });
            var document = new geDocument();
            document.Features.Add(field);
            document.Features.Add(operations);
            // The raster is a top-level feature but not a Folder, so the folder count below stays
            // 2.
            document.Features.Add(new geRaster { OperationId = 1, Mode = 3, D1 = 5.0f, Margin = 4, FileName = "x" });

            XmlDocument xml = Load(document);

            // Controller.AddKMLFileToList
            XmlNodeList folders = xml.SelectNodes("kml/Document/Folder");
            Assert.Equal(2, folders.Count);
            XmlNode f = folders[0];
            Assert.Equal("field", f.SelectSingleNode("name").InnerText);
            Assert.Equal("Akker 1", f.SelectSingleNode("snippet").InnerText);
            Assert.Equal("MIVATIX", f.SelectSingleNode("creator").InnerText);
            // DateTime.Parse turns a "Z" time into local time, so it is compared with the local
            // form of now, within one second.
            Assert.True(Math.Abs((DateTime.Parse(f.SelectSingleNode("TimeStamp/when").InnerText) - now.dateTime.ToLocalTime()).TotalSeconds) < 1);
            Assert.Equal(12.345f, float.Parse(f.SelectSingleNode("Property[@name='area']").InnerText, CultureInfo.InvariantCulture));
            // One is subtracted for the reference point placemark, which leaves the two reference
            // lines.
            Assert.Equal(2, f.SelectNodes("Placemark").Count - 1);
            // GeneratePosFile, the shape/FmX/Raven export
            string[] point = xml.SelectSingleNode("kml/Document/Folder[name='field']/Placemark[@id=0]").SelectSingleNode("Point/coordinates").InnerText.Split(',');
            Assert.Equal(5.7654321, double.Parse(point[0], CultureInfo.InvariantCulture), 7);
            Assert.Equal(52.1234567, double.Parse(point[1], CultureInfo.InvariantCulture), 7);
            // The filter @id>0 keeps the reference lines and leaves out the reference point with
            // id 0.
            XmlNodeList lines = xml.SelectNodes("kml/Document/Folder[name='field']/Placemark[@id>0]/LineString/coordinates");
            Assert.Equal(new[] { "5.1,52.1,0", "-0.00001,52.2,0" }, lines[0].InnerText.Trim().Split(' '));
            Assert.Equal(3, lines[1].InnerText.Trim().Split(' ').Length);
            // MergeOperations, rename, delete
            XmlNode op = xml.SelectSingleNode("kml/Document/Folder[name='operations']/Operation[@id=1]");
            Assert.Equal("GUIDANCE LINE", op.SelectSingleNode("name").InnerText);
            Assert.Equal("UNKNOWN", op.SelectSingleNode("creator").InnerText);
            // Parsing alone checks that the operation's timestamp is a valid date.
            DateTime.Parse(op.SelectSingleNode("TimeStamp/when").InnerText);
            Assert.Equal((int)geOperationModeEnum.GuidanceLine, Convert.ToInt32(op.SelectSingleNode("operationMode").InnerText));
        }

        [Fact]
        public void DatesKeepTheirInstantAndDescriptionsTheirHtml()
        {
            var utc = new DateTime(2011, 3, 27, 1, 30, 0, DateTimeKind.Utc);
            var local = new DateTime(2011, 7, 1, 14, 5, 6, DateTimeKind.Local);
            const string html = "<b>Naam:</b> A & B<br><i>x</i>";
            var document = new geDocument();
            // Three kinds of time are checked: a UTC value, a local value with useUTC, and a local
            // value without it. The description's HTML must survive unescaped.
            document.Features.Add(new geFolder { Name = "field", TimePrimitive = new geTimeStamp(new geDateTime { dateTime = utc, useUTC = true }), Description = html });
            document.Features.Add(new geFolder { Name = "f2", TimePrimitive = new geTimeStamp(new geDateTime { dateTime = local, useUTC = true }) });
            document.Features.Add(new geFolder { Name = "f3", TimePrimitive = new geTimeStamp(new geDateTime { dateTime = local }) });

            XmlNodeList when = Load(document).SelectNodes("kml/Document/Folder/TimeStamp/when");

            // ToUniversalTime is needed because Parse returns the "Z" time as local.
            Assert.Equal(utc, DateTime.Parse(when[0].InnerText).ToUniversalTime());
            Assert.EndsWith("Z", when[1].InnerText);
            Assert.Equal(local.ToUniversalTime(), DateTime.Parse(when[1].InnerText).ToUniversalTime());
            // DateTime equality ignores Kind, so this holds as long as the local clock time is
            // written, with or without an offset.
            Assert.Equal(local, DateTime.Parse(when[2].InnerText));
            // The parent of when is TimeStamp, and its parent is the field folder that holds the
            // description.
            XmlNode description = when[0].ParentNode.ParentNode.SelectSingleNode("description");
            Assert.Equal(html, description.InnerText);
            // The description is written as a CDATA section, which is why & and the tags come back
            // unchanged in InnerText.
            Assert.IsType<XmlCDataSection>(description.FirstChild);
        }
    }
}
