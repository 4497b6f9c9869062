/*
 * Turns an object tree into KML bytes. geKML wraps a geDocument whose features each write their
 * own element through one shared XmlWriter, and folders recurse into their child features.
 * geFeature.Write emits the common children in a fixed order and then calls the subclass hook
 * WriteContent: geometry for placemarks, properties and children for folders, settings for
 * operations and rasters. Numbers go out in invariant culture, so coordinates never carry a comma
 * as decimal separator. Optional members that are null are left out of the output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace Mivatix.Kml
{
    /// <summary>
    /// KML root; ToKML writes the document as the program reads it back (no namespace on &lt;kml&gt;)
    /// </summary>
    public class geKML
    {
        private readonly geDocument document;

        public geKML(geDocument document)
        {
            this.document = document;
        }

        public byte[] ToKML()
        {
            // ToArray is read only after the using block has disposed the writer, because the
            // writer buffers its output and flushes it into the stream on close; reading inside
            // the block could return truncated bytes.
            MemoryStream stream = new MemoryStream();
            // UTF8Encoding(false) writes no byte order mark; Indent only adds whitespace between
            // elements.
            using (XmlWriter w = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
            {
                // Elements are closed as a stack, so the two WriteEndElement calls below close
                // Document and then kml.
                w.WriteStartElement("kml");
                w.WriteStartElement("Document");
                // Features are written in list order, and each one writes its whole subtree before
                // the next begins.
                document.Features.ForEach(f => f.Write(w));
                w.WriteEndElement();
                w.WriteEndElement();
            }
            return stream.ToArray();
        }

        /// <summary>
        /// Keeps up to ten decimals, drops trailing zeros and never groups thousands: 5.25 gives
        /// "5.25", 3.0 gives "3", 1.0/3 gives "0.3333333333".
        /// </summary>
        internal static string Format(double value)
        {
            return value.ToString("0.##########", CultureInfo.InvariantCulture);
        }
    }

    public class geDocument
    {
        public List<geFeature> Features { get; } = new List<geFeature>();
    }

    #region Features

    public abstract class geFeature
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Snippet { get; set; }
        public string Creator { get; set; }
        public geTimePrimitive TimePrimitive { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Element name supplied by each subclass; Write opens and closes it around all of the
        /// feature's content.
        /// </summary>
        protected abstract string Tag { get; }

        /// <summary>
        /// Writes nothing by default, so a feature with only the common members needs no override.
        /// </summary>
        protected virtual void WriteContent(XmlWriter w) { }

        /// <summary>
        /// The id attribute is written straight after the start tag because XmlWriter accepts
        /// attributes only before any child content. The common children follow, then WriteContent.
        /// </summary>
        internal void Write(XmlWriter w)
        {
            w.WriteStartElement(Tag);
            if (ID != null) w.WriteAttributeString("id", ID);
            if (Name != null) w.WriteElementString("name", Name);
            if (Snippet != null) w.WriteElementString("snippet", Snippet);
            if (Creator != null) w.WriteElementString("creator", Creator);
            TimePrimitive?.Write(w);
            if (Description != null)
            {
                w.WriteStartElement("description");
                // A CDATA section keeps markup in the description as literal text instead of
                // escaping it.
                w.WriteCData(Description);
                w.WriteEndElement();
            }
            WriteContent(w);
            w.WriteEndElement();
        }
    }

    public class geFolder : geFeature
    {
        public List<geProperty> Properties { get; } = new List<geProperty>();
        public List<geFeature> Features { get; } = new List<geFeature>();

        protected override string Tag => "Folder";

        /// <summary>
        /// Properties come before nested features; each nested feature calls Write again, so
        /// folders can nest to any depth. Property values are escaped as plain text.
        /// </summary>
        protected override void WriteContent(XmlWriter w)
        {
            foreach (geProperty property in Properties)
            {
                w.WriteStartElement("Property");
                w.WriteAttributeString("name", property.Name);
                w.WriteString(property.Value);
                w.WriteEndElement();
            }
            Features.ForEach(f => f.Write(w));
        }
    }

    public class gePlacemark : geFeature
    {
        public geGeometry Geometry { get; set; }

        protected override string Tag => "Placemark";

        protected override void WriteContent(XmlWriter w)
        {
            Geometry?.Write(w);
        }
    }

    public class geProperty
    {
        public string Name { get; }
        public string Value { get; }

        public geProperty(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }

    #endregion

    #region Time

    public class geDateTime
    {
        public DateTime dateTime;
        public bool useUTC;

        /// <summary>
        /// With useUTC the value is converted to UTC and suffixed with Z, for example 14:30 local
        /// time at UTC+2 gives "…T12:30:00Z". Without it the value is written unchanged and carries
        /// no offset.
        /// </summary>
        public override string ToString()
        {
            return useUTC ? dateTime.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
                          : dateTime.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }

    public abstract class geTimePrimitive
    {
        internal abstract void Write(XmlWriter w);
    }

    public class geTimeStamp : geTimePrimitive
    {
        public geDateTime When { get; set; }

        public geTimeStamp(geDateTime when)
        {
            When = when;
        }

        /// <summary>
        /// When must be set; its ToString supplies the text of the when element.
        /// </summary>
        internal override void Write(XmlWriter w)
        {
            w.WriteStartElement("TimeStamp");
            w.WriteElementString("when", When.ToString());
            w.WriteEndElement();
        }
    }

    #endregion

    #region Geometry

    public class geAngle90
    {
        public double Value { get; set; }

        public geAngle90() { }

        public geAngle90(double value)
        {
            Value = value;
        }
    }

    public class geAngle180
    {
        public double Value { get; set; }

        public geAngle180() { }

        public geAngle180(double value)
        {
            Value = value;
        }
    }

    public class geCoordinates
    {
        public geAngle90 Latitude { get; set; }
        public geAngle180 Longitude { get; set; }
        public float Altitude { get; set; }

        public geCoordinates() { }

        public geCoordinates(geAngle90 latitude, geAngle180 longitude, float altitude = 0)
        {
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
        }

        /// <summary>lon,lat,alt in invariant culture</summary>
        public override string ToString()
        {
            // Longitude comes first, as KML orders it, and altitude keeps up to three decimals:
            // latitude 52.1, longitude 5.25, altitude 0 gives "5.25,52.1,0".
            return string.Join(",", geKML.Format(Longitude.Value), geKML.Format(Latitude.Value), Altitude.ToString("0.###", CultureInfo.InvariantCulture));
        }
    }

    public abstract class geGeometry
    {
        protected abstract string Tag { get; }

        protected abstract IEnumerable<geCoordinates> Points { get; }

        /// <summary>
        /// string.Join calls ToString on each point and separates the points with single spaces,
        /// for example "5.25,52.1,0 5.3,52.2,0". An empty list gives an empty coordinates element.
        /// </summary>
        internal void Write(XmlWriter w)
        {
            w.WriteStartElement(Tag);
            w.WriteElementString("coordinates", string.Join(" ", Points));
            w.WriteEndElement();
        }
    }

    public class gePoint : geGeometry
    {
        public geCoordinates Coordinates { get; set; }

        public gePoint(geCoordinates coordinates)
        {
            Coordinates = coordinates;
        }

        protected override string Tag => "Point";

        /// <summary>
        /// Wraps the single point so the base Write can join it the same way as a line.
        /// </summary>
        protected override IEnumerable<geCoordinates> Points => new[] { Coordinates };
    }

    public class geLineString : geGeometry
    {
        public List<geCoordinates> Coordinates { get; set; }

        public geLineString(List<geCoordinates> coordinates)
        {
            Coordinates = coordinates;
        }

        protected override string Tag => "LineString";

        protected override IEnumerable<geCoordinates> Points => Coordinates;
    }

    #endregion

    #region Operations

    public enum geOperationModeEnum
    {
        // an operation that only holds guidance lines
        OPERATION_TRACK_ONLY,
        /// <summary>
        /// Alias with the same value, 0, so both names produce identical output.
        /// </summary>
        GuidanceLine = OPERATION_TRACK_ONLY
    }

    public class gePattern
    {
        public bool Enabled { get; set; }
    }

    public class geWorkWidth
    {
        public int Machine { get; set; }
        public gePattern Pattern { get; set; }
    }

    public class geOperation : geFeature
    {
        public geOperationModeEnum OperationMode { get; set; }
        public List<int> ReferenceIds { get; set; }
        public bool Locked { get; set; }
        public geWorkWidth WorkWidth { get; set; }

        protected override string Tag => "Operation";

        protected override void WriteContent(XmlWriter w)
        {
            // The mode is written as its integer value, not its name.
            w.WriteElementString("operationMode", ((int)OperationMode).ToString(CultureInfo.InvariantCulture));
            // Ids are joined with spaces, for example "3 7 12"; the element is omitted when the
            // list is null.
            if (ReferenceIds != null) w.WriteElementString("referenceIds", string.Join(" ", ReferenceIds));
            // XmlConvert writes "true" or "false" in lower case, whatever the current culture.
            w.WriteElementString("locked", XmlConvert.ToString(Locked));
            if (WorkWidth != null)
            {
                w.WriteStartElement("workWidth");
                w.WriteElementString("machine", XmlConvert.ToString(WorkWidth.Machine));
                if (WorkWidth.Pattern != null)
                {
                    w.WriteStartElement("pattern");
                    w.WriteElementString("enabled", XmlConvert.ToString(WorkWidth.Pattern.Enabled));
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }
        }
    }

    /// <summary>
    /// Raster of an operation (document level)
    /// </summary>
    public class geRaster : geFeature
    {
        public int OperationId { get; set; }
        public int Mode { get; set; }
        public float D1 { get; set; }
        public int Margin { get; set; }
        public string FileName { get; set; }

        protected override string Tag => "Raster";

        protected override void WriteContent(XmlWriter w)
        {
            w.WriteElementString("operationId", XmlConvert.ToString(OperationId));
            w.WriteElementString("mode", XmlConvert.ToString(Mode));
            // XmlConvert formats the float in invariant culture.
            w.WriteElementString("d1", XmlConvert.ToString(D1));
            w.WriteElementString("margin", XmlConvert.ToString(Margin));
            w.WriteElementString("fileName", FileName);
        }
    }

    #endregion
}
