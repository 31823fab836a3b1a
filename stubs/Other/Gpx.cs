// Stand-in for the Gpx library: a replacement writer that writes real GPX 1.1 documents
// (http://www.topografix.com/GPX/1/1) with System.Xml.XmlWriter, streamed as it goes.
// Track point speed and heart rate go in Garmin TrackPointExtension v2 extensions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace Gpx
{
    public class GpxMetadata
    {
        public string Name { get; set; }
        public DateTime Time { get; set; }
    }

    public class GpxTrackPoint
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Elevation { get; set; } = double.NaN;
        public DateTime Time { get; set; }
        public double Speed { get; set; } = double.NaN;
        public int? HeartRate { get; set; }
    }

    public class GpxTrackSegment
    {
        public List<GpxTrackPoint> TrackPoints { get; } = new List<GpxTrackPoint>();
    }

    public class GpxTrack
    {
        public string Name { get; set; }
        public List<GpxTrackSegment> Segments { get; } = new List<GpxTrackSegment>();
    }

    public class GpxWriter : IDisposable
    {
        private const string GpxNs = "http://www.topografix.com/GPX/1/1";
        private const string TpxNs = "http://www.garmin.com/xmlschemas/TrackPointExtension/v2";
        private XmlWriter xml;

        public GpxWriter(Stream stream)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.Encoding = new UTF8Encoding(false);
            settings.CloseOutput = true;
            xml = XmlWriter.Create(stream, settings);
            xml.WriteStartDocument();
            xml.WriteStartElement("gpx", GpxNs);
            xml.WriteAttributeString("version", "1.1");
            xml.WriteAttributeString("creator", "Gpx stand-in writer");
            xml.WriteAttributeString("xmlns", "gpxtpx", null, TpxNs);
            xml.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
            xml.WriteAttributeString("xsi", "schemaLocation", "http://www.w3.org/2001/XMLSchema-instance",
                GpxNs + " http://www.topografix.com/GPX/1/1/gpx.xsd " + TpxNs
                + " http://www.garmin.com/xmlschemas/TrackPointExtensionv2.xsd");
        }

        public void WriteMetadata(GpxMetadata metadata)
        {
            xml.WriteStartElement("metadata", GpxNs);
            if (metadata.Name != null)
            {
                xml.WriteElementString("name", GpxNs, metadata.Name);
            }
            if (metadata.Time != default(DateTime))
            {
                xml.WriteElementString("time", GpxNs, FormatTime(metadata.Time));
            }
            xml.WriteEndElement();
        }

        public void WriteTrack(GpxTrack track)
        {
            xml.WriteStartElement("trk", GpxNs);
            if (track.Name != null)
            {
                xml.WriteElementString("name", GpxNs, track.Name);
            }
            foreach (GpxTrackSegment segment in track.Segments)
            {
                xml.WriteStartElement("trkseg", GpxNs);
                foreach (GpxTrackPoint point in segment.TrackPoints)
                {
                    WritePoint(point);
                }
                xml.WriteEndElement();
            }
            xml.WriteEndElement();
            xml.Flush();
        }

        private void WritePoint(GpxTrackPoint point)
        {
            xml.WriteStartElement("trkpt", GpxNs);
            xml.WriteAttributeString("lat", FormatNumber(point.Latitude));
            xml.WriteAttributeString("lon", FormatNumber(point.Longitude));
            if (!double.IsNaN(point.Elevation) && !double.IsInfinity(point.Elevation))
            {
                xml.WriteElementString("ele", GpxNs, FormatNumber(point.Elevation));
            }
            if (point.Time != default(DateTime))
            {
                xml.WriteElementString("time", GpxNs, FormatTime(point.Time));
            }
            bool hasSpeed = !double.IsNaN(point.Speed) && !double.IsInfinity(point.Speed);
            if (point.HeartRate.HasValue || hasSpeed)
            {
                xml.WriteStartElement("extensions", GpxNs);
                xml.WriteStartElement("gpxtpx", "TrackPointExtension", TpxNs);
                if (point.HeartRate.HasValue)
                {
                    xml.WriteElementString("gpxtpx", "hr", TpxNs,
                        point.HeartRate.Value.ToString(CultureInfo.InvariantCulture));
                }
                if (hasSpeed)
                {
                    xml.WriteElementString("gpxtpx", "speed", TpxNs, FormatNumber(point.Speed));
                }
                xml.WriteEndElement();
                xml.WriteEndElement();
            }
            xml.WriteEndElement();
        }

        private static string FormatNumber(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private static string FormatTime(DateTime time)
        {
            DateTime utc = time.Kind == DateTimeKind.Utc ? time : time.ToUniversalTime();
            return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.FFF'Z'", CultureInfo.InvariantCulture);
        }

        public void Dispose()
        {
            if (xml == null)
            {
                return;
            }
            xml.WriteEndElement();
            xml.WriteEndDocument();
            xml.Flush();
            xml.Dispose();
            xml = null;
        }
    }
}
