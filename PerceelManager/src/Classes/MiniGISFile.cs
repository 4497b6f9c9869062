/*
 * Turns one field folder into guidance files by reading AreaFeature.shp (plots), LineFeature.shp
 * (lines) and LineFeature.dbf (each line's TYPE code). ConvertToKmlFile drives it:
 * GenerateIntersectionFile classifies the two-point lines, fills m_guidanceLines, m_alleys and
 * Reference, and writes its point and plot files to the configuration folder. The two KML
 * generators then read that shared state, so they must run after it. Every output file is named
 * from SaveAsFileName.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Mivatix.Common;
using Mivatix.Crs;
using Mivatix.Shp;
using Mivatix.Kml;

namespace PerceelManager2009.Classes
{
	// converts shape to google-earth file
	public class MiniGISFile
	{
		#region Fields

		/// <summary>
		/// Values are the numeric codes read from the TYPE column of LineFeature.dbf.
		/// GetLineFeatureType maps any other code to Unknown.
		/// </summary>
		private enum LineFeatureType
		{
			Unknown = 0,
			Boundary = 1100,
			GuidanceLine = 1101,
			Alley = 1102,
			TreatmentLine = 1103,
			IntersectionLine = 1104,
		}

		/// <summary>
		/// The middle of the combined plot and line bounding box, set by GetFieldReference and
		/// written as the "Reference point" placemark.
		/// </summary>
		private Geodetic m_referencePoint;
		/// <summary>
		/// Both lists hold two-point lines converted to Geodetic. They stay null until
		/// GenerateIntersectionFile gets past its empty-shapefile checks, and GetFieldBoundary and
		/// ConvertToKmlFile read them after that.
		/// </summary>
		private List<Geodetic[]> m_alleys;
		private List<Geodetic[]> m_guidanceLines;
		private string m_fieldFolder;
		private string m_creator;
		private bool m_longFileNames;

		#endregion

		#region Properties

		private Geodetic Reference
		{
			get { return m_referencePoint; }
			set { m_referencePoint = value; }
		}

		public string Folder
		{
			get { return m_fieldFolder; }
			set { m_fieldFolder = value; }
		}

		public string FieldName
		{
			get
			{
				string folderName = System.IO.Path.GetFileName(Folder);
				return MivatixEnvironment.GetCleanFileName(folderName);
			}
		}

		/// <summary>
		/// Joins the cleaned grandparent, parent and folder names. For example, Folder
		/// C:\Data\FarmA\Block2\Field7 gives "FarmA_Block2_Field7" when cleaning leaves those names
		/// unchanged. Folder must sit at least two levels below a root so that both GetParent calls
		/// return a directory.
		/// </summary>
		public string GFFName
		{
			get
			{
				string folderName = System.IO.Path.GetFileName(Folder);
				string fieldName = MivatixEnvironment.GetCleanFileName(folderName);
				DirectoryInfo dir = System.IO.Directory.GetParent(Folder);
				string parentPath = dir.FullName;
				string parentName = MivatixEnvironment.GetCleanFileName(System.IO.Path.GetFileName(parentPath));
				dir = System.IO.Directory.GetParent(parentPath);
				string grandparentName = MivatixEnvironment.GetCleanFileName(System.IO.Path.GetFileName(dir.FullName));
				return string.Format("{0}_{1}_{2}", grandparentName, parentName, fieldName);
			}
		}

		/// <summary>
		/// The base name for every output: the saved point file, the copied plot files and both KML
		/// files.
		/// </summary>
		private string SaveAsFileName
		{
			get{ return (UseLongFileNames) ? GFFName : FieldName; }
		}

		public string Creator
		{
			get{ return m_creator; }
			set { m_creator = value; }
		}

		public bool HasBoundaryFile
		{
			get
			{
				return File.Exists(Path.Combine(Folder, @"Boundary.shp"));
			}
		}

		public bool UseLongFileNames
		{
			get { return m_longFileNames; }
			set { m_longFileNames = value; }
		}

		/// <summary>
		/// Taken from the last write time of LineFeature.shp, not from a stored creation date.
		/// </summary>
		public DateTime Created
		{
			get
			{
				string path = Path.Combine(Folder, "LineFeature.shp");
				return File.GetLastWriteTime(path);
			}
		}
		#endregion

		#region Methods

		/// <summary>
		/// When the destination folder already exists, nothing is moved and nothing reports it.
		/// Folder is updated only after the move succeeds.
		/// </summary>
		public void Rename(string newName)
		{
			string destFolder = Path.Combine(Directory.GetParent(Folder).FullName, newName);
			if (!Directory.Exists(destFolder))
			{
				Directory.Move(Folder, destFolder);
				Folder = destFolder;
			}
		}

		/// <summary>
		/// Returns false only when a shapefile has no features. Each KML file is written only when
		/// its list is non-empty, so true can mean that no KML was produced.
		/// </summary>
		public bool ConvertToKmlFile()
		{
			if (GenerateIntersectionFile())
			{
				if (m_guidanceLines.Count > 0)
				{
					GenerateMainKmlFile();
				}
				if (m_alleys.Count > 0)
				{
					GenerateSupportingKmlFile();
				}
				return true;
			}

			return false;
		}

		private bool GenerateIntersectionFile()
		{
			ShapeFile plots = new ShapeFile();
			plots.Load(Path.Combine(Folder, @"AreaFeature.shp"));
			// An early return here leaves m_alleys and m_guidanceLines as they were before the
			// call.
			if (plots.Polygons == null || plots.Polygons.Count == 0) return false;

			ShapeFile lines = new ShapeFile();
			lines.Load(Path.Combine(Folder, @"LineFeature.shp"));
			if (lines.Polylines == null || lines.Polylines.Count == 0) return false;

			// Record i of the dbf describes polyline i, so GetLineFeatureType receives the
			// polyline's index.
			DbaseFile dbf = new DbaseFile();
			dbf.Load(Path.Combine(Folder, @"LineFeature.dbf"));

			//Find origin of field
			GetFieldReference(plots.FileHeader, lines.FileHeader);

			m_alleys = new List<Geodetic[]>();
			m_guidanceLines = new List<Geodetic[]>();

			ShapeFile intersections = new ShapeFile();
			intersections.Points = new List<Point>();
			ShapeFile guidance = new ShapeFile();
			guidance.Points = new List<Point>();

			for (int i = 0; i < lines.Polylines.Count; i++)
			{
				Polyline line = lines.Polylines[i];
				LineFeatureType lfType = GetLineFeatureType(dbf, i);
				// Only two-point lines are used. Longer lines and Boundary or TreatmentLine codes
				// are skipped whatever their type.
				if (line.NumPoints == 2)
				{
					if (lfType == LineFeatureType.IntersectionLine)
					{
						for (int j = 0; j < plots.Polygons.Count; j++)
						{
							// Five points is a closed ring of four corners plus the repeated first
							// point, so only four-sided plots are intersected.
							if (plots.Polygons[j].NumPoints == 5)
							{
								Point[] points = FindIntersections(line, plots.Polygons[j]);
								foreach (Point p in points)
								{
									intersections.Points.Add(p);
								}
							}
						}
					}
					if (lfType == LineFeatureType.GuidanceLine)
					{
						for (int j = 0; j < plots.Polygons.Count; j++)
						{
							if (plots.Polygons[j].NumPoints == 5)
							{
								Point[] points = FindIntersections(line, plots.Polygons[j]);
								foreach (Point p in points)
								{
									guidance.Points.Add(p);
								}
							}
						}
						// The guidance line is kept even when it crosses no plot.
						m_guidanceLines.Add(ConvertToGeodetic(line));
					}
					if (lfType == LineFeatureType.Alley)
					{
						m_alleys.Add(ConvertToGeodetic(line));
					}
				}
			}

			// Both point sets are saved under the same name, so intersection-line hits win.
			// Guidance points are written only when there are no intersection-line hits.
			if (intersections.Points.Count > 0)
			{
				intersections.SavePointFile(MivatixEnvironment.GetFolderPath(MivatixEnvironment.DataFolder.configuration), SaveAsFileName);
			}
			else if (guidance.Points.Count > 0)
			{
				guidance.SavePointFile(MivatixEnvironment.GetFolderPath(MivatixEnvironment.DataFolder.configuration), SaveAsFileName);
			}

			// Kept without an extension so that the .shp, .shx and .dbf parts can be appended.
			// Each copy overwrites an existing file.
			string src = Path.Combine(Folder, "AreaFeature");
			string dest = Path.Combine(MivatixEnvironment.GetFolderPath(MivatixEnvironment.DataFolder.configuration), SaveAsFileName);

			//copy plot file to %Configuration% Directory
			File.Copy(src + ".shp", dest + "_plots.shp", true);
			File.Copy(src + ".shx", dest + "_plots.shx", true);
			File.Copy(src + ".dbf", dest + "_plots.dbf", true);
			DirectoryInfo di = new DirectoryInfo(Folder);
			// Root.Name is the drive root, so with Folder on C: the dictionary is looked for at
			// C:\AgGPS\areaFeatureDictionary.txt.
			src = Path.Combine(di.Root.Name, @"AgGPS");
			src = Path.Combine(src, @"areaFeatureDictionary.txt");
			if (File.Exists(src))
			{
				File.Copy(src, dest + "_plots.txt", true);
			}

			return true;
		}

		/// <summary>
		/// Builds a document with four parts: a field folder holding the reference point and
		/// reference lines, an operations folder, a guidance folder and a raster. featureCounter
		/// carries IDs across folders. The reference point is 0, the boundary lines follow, and the
		/// guidance placemarks continue after them. For example, a split boundary takes IDs 1 and
		/// 2, and guidance starts at 3.
		/// </summary>
		private void GenerateMainKmlFile()
		{
			//create KML document
			geDocument kmlDoc = new geDocument();
			geDateTime now = new geDateTime();
			now.dateTime = DateTime.UtcNow;
			now.useUTC = true;
			/*folder*/
			geFolder kmlFolder = new geFolder();
			kmlFolder.Name = "field";
			kmlFolder.Snippet = FieldName;
			kmlFolder.Creator = Creator;
			kmlFolder.TimePrimitive = new geTimeStamp(now);
			kmlFolder.Description = string.Format("<b>{0}</b> {1}<br>", Controller.GetResourceString("lblName"), kmlFolder.Snippet);
			kmlFolder.Description += string.Format("<b>{0}</b> {1}<br>", Controller.GetResourceString("lblDate"), (kmlFolder.TimePrimitive as geTimeStamp).When.dateTime);
			// The area is a fixed 0, so it always prints "0.000 ha".
			kmlFolder.Description += string.Format("<b>{0}</b> {1:F3} ha<br>", Controller.GetResourceString("lblArea"), 0f);
			kmlFolder.Description += string.Format("<b>{0}</b> {1}<br>", Controller.GetResourceString("lblCreatedBy"), kmlFolder.Creator);

			// Add reference point
			int featureCounter = 0;
			geCoordinates c = ConvertToKmlCoordinate(Reference);
			geFeature p;
			p = new gePlacemark();
			p.ID = featureCounter.ToString();
			p.Name = "Reference point";
			(p as gePlacemark).Geometry = new gePoint(c);
			kmlFolder.Features.Add(p);
			featureCounter++;

			// Add boundary
			List<geLineString> lines = GetFieldBoundary();
			foreach (geLineString ls in lines)
			{
				// The coordinate count is taken after ConvertToLineStrings has reduced the line:
				// two points are labelled AB-line, and more are labelled Curve.
				string type = (ls.Coordinates.Count == 2) ? "AB-line" : "Curve";
				p = new gePlacemark();
				p.ID = featureCounter.ToString();
				p.Name = string.Format("Reference line {0}", featureCounter);
				(p as gePlacemark).Geometry = ls;
				p.Description = type;
				kmlFolder.Features.Add(p);
				featureCounter++;
			}

			// Add guidance
			List<geLineString> gLines = ConvertToLineStrings(m_guidanceLines);
			geFolder gFolder = new geFolder();
			gFolder.Name = "guidance lines";
			foreach (geLineString ls in gLines)
			{
				string type = (ls.Coordinates.Count == 2) ? "AB-line" : "Curve";
				p = new gePlacemark();
				p.ID = featureCounter.ToString();
				(p as gePlacemark).Geometry = ls;
				p.Name = string.Format("{0}", type);
				gFolder.Features.Add(p);
				featureCounter++;
			}

			//operation folder
			geFolder operationFolder = new geFolder();
			operationFolder.Name = "operations";
			geOperation operation = new geOperation();
			operation.ID = "1";
			operation.Name = "GUIDANCE LINE";
			operation.Creator = "UNKNOWN";
			operation.TimePrimitive = new geTimeStamp(now);
			operation.OperationMode = geOperationModeEnum.OPERATION_TRACK_ONLY;
			// The fixed ID 2 does not follow featureCounter. With the numbering above, it is the
			// third placemark added, which is the second reference line when the boundary splits
			// into two.
			operation.ReferenceIds = new List<int>() {2};
			operation.Locked = true;
			operation.WorkWidth = new geWorkWidth();
			operation.WorkWidth.Machine = 3;
			operation.WorkWidth.Pattern = new gePattern();
			operation.WorkWidth.Pattern.Enabled = false;
			operationFolder.Features.Add(operation);

			geRaster raster = new geRaster();
			raster.OperationId = 1;
			raster.Mode = 3;
			raster.D1 = 5.0f;
			raster.Margin = 4;
			raster.FileName = SaveAsFileName;

			kmlDoc.Features.Add(kmlFolder);
			kmlDoc.Features.Add(operationFolder);
			kmlDoc.Features.Add(gFolder);
			kmlDoc.Features.Add(raster);

			geKML kml = new geKML(kmlDoc);

			//Save Main KML-file
			string kmlPath = Path.Combine(MivatixEnvironment.GetFolderPath(MivatixEnvironment.DataFolder.documentation), string.Format("{0}.kml", SaveAsFileName));
			byte[] buffer = kml.ToKML();
			using FileStream fs = File.Create(kmlPath);
			fs.Write(buffer, 0, buffer.Length);
			fs.Close();
		}

		/// <summary>
		/// Same layout and numbering as GenerateMainKmlFile, but the alleys fill the guidance
		/// folder and the name gets an "_alleys" suffix. With no usable boundary file,
		/// GetFieldBoundary prefers the first guidance line, so the reference line here can be a
		/// guidance line rather than an alley.
		/// </summary>
		private void GenerateSupportingKmlFile()
		{
			//create KML document
			geDocument kmlDoc = new geDocument();
			geDateTime now = new geDateTime();
			now.dateTime = DateTime.UtcNow;
			now.useUTC = true;
			/*folder*/
			geFolder kmlFolder = new geFolder();
			kmlFolder.Name = "field";
			kmlFolder.Snippet = FieldName + " (alleys)";
			kmlFolder.Creator = Creator;
			kmlFolder.TimePrimitive = new geTimeStamp(now);
			kmlFolder.Description = string.Format("<b>{0}</b> {1}<br>", Controller.GetResourceString("lblName"), kmlFolder.Snippet);
			kmlFolder.Description += string.Format("<b>{0}</b> {1}<br>", Controller.GetResourceString("lblDate"), (kmlFolder.TimePrimitive as geTimeStamp).When.dateTime);
			kmlFolder.Description += string.Format("<b>{0}</b> {1:F3} ha<br>", Controller.GetResourceString("lblArea"), 0f);
			kmlFolder.Description += string.Format("<b>{0}</b> {1}<br>", Controller.GetResourceString("lblCreatedBy"), kmlFolder.Creator);

			// Add reference point
			int featureCounter = 0;
			geCoordinates c = ConvertToKmlCoordinate(Reference);
			geFeature p;
			p = new gePlacemark();
			p.ID = featureCounter.ToString();
			p.Name = "Reference point";
			(p as gePlacemark).Geometry = new gePoint(c);
			kmlFolder.Features.Add(p);
			featureCounter++;

			// Add boundary
			List<geLineString> lines = GetFieldBoundary();
			foreach (geLineString ls in lines)
			{
				string type = (ls.Coordinates.Count == 2) ? "AB-line" : "Curve";
				p = new gePlacemark();
				p.ID = featureCounter.ToString();
				p.Name = string.Format("Reference line {0}", featureCounter);
				(p as gePlacemark).Geometry = ls;
				p.Description = type;
				kmlFolder.Features.Add(p);
				featureCounter++;
			}

			// Add alleys as guidance
			List<geLineString> gLines = ConvertToLineStrings(m_alleys);
			geFolder gFolder = new geFolder();
			gFolder.Name = "guidance lines";
			foreach (geLineString ls in gLines)
			{
				string type = (ls.Coordinates.Count == 2) ? "AB-line" : "Curve";
				p = new gePlacemark();
				p.ID = featureCounter.ToString();
				(p as gePlacemark).Geometry = ls;
				p.Name = string.Format("{0}", type);
				gFolder.Features.Add(p);
				featureCounter++;
			}

			//operation folder
			geFolder operationFolder = new geFolder();
			operationFolder.Name = "operations";
			geOperation operation = new geOperation();
			operation.ID = "1";
			operation.Name = "GUIDANCE LINE";
			operation.Creator = "UNKNOWN";
			operation.TimePrimitive = new geTimeStamp(now);
			operation.OperationMode = geOperationModeEnum.OPERATION_TRACK_ONLY;
			operation.ReferenceIds = new List<int>(){2};
			operation.Locked = true;
			operation.WorkWidth = new geWorkWidth();
			operation.WorkWidth.Machine = 3;
			operation.WorkWidth.Pattern = new gePattern();
			operation.WorkWidth.Pattern.Enabled = false;
			operationFolder.Features.Add(operation);

			geRaster raster = new geRaster();
			raster.OperationId = 1;
			raster.Mode = 3;
			raster.D1 = 5.0f;
			raster.Margin = 4;
			raster.FileName = SaveAsFileName;

			kmlDoc.Features.Add(kmlFolder);
			kmlDoc.Features.Add(operationFolder);
			kmlDoc.Features.Add(gFolder);
			kmlDoc.Features.Add(raster);

			geKML kml = new geKML(kmlDoc);

			//Save supporting KML-file
			string kmlPath = Path.Combine(MivatixEnvironment.GetFolderPath(MivatixEnvironment.DataFolder.documentation), string.Format("{0}_alleys.kml", SaveAsFileName));
			byte[] buffer = kml.ToKML();
			using FileStream fs = File.Create(kmlPath);
			fs.Write(buffer, 0, buffer.Length);
			fs.Close();
		}

		/// <summary>
		/// Decodes the fixed-width record field by field until it reaches TYPE. Offset starts at 1
		/// because a dBase record begins with a one-byte deletion flag. For example, NAME (10
		/// bytes) then TYPE (4 bytes) reads TYPE from bytes 11 to 14; "1102" gives Alley. A missing
		/// TYPE column, an unparsable value or a bad index keeps the GuidanceLine default, and the
		/// exception is only written to the console.
		/// </summary>
		private LineFeatureType GetLineFeatureType(DbaseFile dbf, int recordIndex)
		{
			int lfType = (int)LineFeatureType.GuidanceLine;
			try
			{
				string[] fields = new string[dbf.FieldCount];
				ASCIIEncoding encoding = new ASCIIEncoding();
				DbaseFile.Record rec = dbf.Records[recordIndex];
				int offset = 1;
				for (int i = 0; i < dbf.FieldCount; i++)
				{
					int length = dbf.Fields[i].FieldLength;
					fields[i] = encoding.GetString(rec.RecordData, offset, length);
					offset += length;
					if (dbf.Fields[i].FieldName == "TYPE")
					{
						lfType = int.Parse(fields[i].Trim());
						break;
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}

			switch (lfType)
			{
				case (int)LineFeatureType.Boundary:
					return LineFeatureType.Boundary;
				case (int)LineFeatureType.GuidanceLine:
					return LineFeatureType.GuidanceLine;
				case (int)LineFeatureType.Alley:
					return LineFeatureType.Alley;
				case (int)LineFeatureType.TreatmentLine:
					return LineFeatureType.TreatmentLine;
				case (int)LineFeatureType.IntersectionLine:
					return LineFeatureType.IntersectionLine;
			}

			return LineFeatureType.Unknown;
		}

		/// <summary>
		/// Takes the centre of the union of both headers' bounding boxes. For example, plots with X
		/// from 5.0 to 5.2 and lines with X from 5.1 to 5.4 give X = 5.2. Y is passed as latitude
		/// and X as longitude, in degrees.
		/// </summary>
		private void GetFieldReference(Header plots, Header lines)
		{
			double xMin = Math.Min(plots.Xmin, lines.Xmin);
			double xMax = Math.Max(plots.Xmax, lines.Xmax);
			double yMin = Math.Min(plots.Ymin, lines.Ymin);
			double yMax = Math.Max(plots.Ymax, lines.Ymax);

			double X = xMin + (xMax - xMin) / 2.0;
			double Y = yMin + (yMax - yMin) / 2.0;

			Geodetic gd = new Geodetic();
			gd.FromDegrees(Y, X, 0.0);
			Reference = gd;
		}

		/// <summary>
		/// A boundary made of exactly one single-part polygon is split into two lines that share
		/// one vertex. For example, 9 points give numPoints 4 and numPoints2 6, so the first line
		/// takes indexes 0 to 3 and the second takes 3 to 8. Any other boundary falls back to the
		/// first guidance line, then the first alley, and otherwise to an empty list.
		/// </summary>
		private List<geLineString> GetFieldBoundary()
		{
			List<Geodetic[]> points = new List<Geodetic[]>();
			if (HasBoundaryFile)
			{
				string path = Path.Combine(Folder, @"Boundary.shp");
				ShapeFile boundary = new ShapeFile();
				boundary.Load(path);
				if (boundary.Polygons.Count == 1 && boundary.Polygons[0].NumParts == 1)
				{
					int numPoints = (boundary.Polygons[0].NumPoints / 2);
					int numPoints2 = boundary.Polygons[0].NumPoints - (numPoints - 1);
					Geodetic[] geos1 = new Geodetic[numPoints];
					Geodetic[] geos2 = new Geodetic[numPoints2];
					for (int i = 0; i < numPoints; i++)
					{
						geos1[i] = new Geodetic();
						geos1[i].FromDegrees(boundary.Polygons[0].Points[i].Y, boundary.Polygons[0].Points[i].X, 0);
					}
					for (int i = 0; i < numPoints2; i++)
					{
						geos2[i] = new Geodetic();
						geos2[i].FromDegrees(boundary.Polygons[0].Points[numPoints - 1 + i].Y, boundary.Polygons[0].Points[numPoints - 1 + i].X, 0);
					}
					points.Add(geos1);
					points.Add(geos2);
				}
			}

			//if boundary file didn't exist, determine first inner piece
			if (points.Count == 0 && m_guidanceLines.Count > 0) points.Add(m_guidanceLines[0]);
			if (points.Count == 0 && m_alleys.Count > 0) points.Add(m_alleys[0]);

			return ConvertToLineStrings(points);
		}

		/// <summary>
		/// Tests segment AB against each edge from point i to point i+1 of the ring, which gives
		/// four edges for a five-point plot. Hits are returned in edge order.
		/// </summary>
		private Point[] FindIntersections(Polyline line, Polygon plot)
		{
			List<Point> points = new List<Point>();
			Cartesian[] AB = new Cartesian[2];
			AB[0] = new Cartesian(line.Points[0].X, line.Points[0].Y);
			AB[1] = new Cartesian(line.Points[1].X, line.Points[1].Y);
			for (int i = 0; i < plot.NumPoints - 1; i++ )
			{
				Cartesian[] pl = new Cartesian[2];
				pl[0] = new Cartesian(plot.Points[i].X, plot.Points[i].Y);
				pl[1] = new Cartesian(plot.Points[i+1].X, plot.Points[i+1].Y);
				double[] terms = CrsDefs.IntersectionTerms(AB, pl);
				if (CrsDefs.Intersect(terms))
				{
					Cartesian intersection = CrsDefs.IntersectionCoord(terms, AB[0]);
					points.Add(new Point(intersection.X, intersection.Y));
				}
			}

			return points.ToArray();
		}

		private Geodetic[] ConvertToGeodetic(Polyline line)
		{
			int numPoints = line.Points.Length;
			Geodetic[] g = new Geodetic[numPoints];
			for (int i = 0; i < numPoints; i++)
			{
				g[i] = new Geodetic();
				// Shapefile Y becomes latitude and X becomes longitude, with height 0.
				g[i].FromDegrees(line.Points[i].Y, line.Points[i].X, 0);
			}
			return g;
		}

		//Convert to google earth compliant coordinates
		private List<geLineString> ConvertToLineStrings(List<Geodetic[]> lines)
		{
			List<geLineString> kmlLines = new List<geLineString>();
			foreach (Geodetic[] l in lines)
			{
				Geodetic[] ln = (l.Length > 2) ? CrsDefs.DouglasPeuckerReduction(l, 0.000001) : l;
				List<geCoordinates> coords = new List<geCoordinates>();
				geCoordinates c = ConvertToKmlCoordinate(ln[0]);
				coords.Add(c);
				for (int i = 1; i < ln.Length; i++)
				{
					c = ConvertToKmlCoordinate(ln[i]);
					coords.Add(c);
				}
				kmlLines.Add(new geLineString(coords));
			}

			return kmlLines;
		}

		/// <summary>
		/// ToRadians gives latitude then longitude in radians, and both are turned back into
		/// degrees. For example, 0.9 rad becomes about 51.566°.
		/// </summary>
		private static geCoordinates ConvertToKmlCoordinate(Geodetic coordinate)
		{
			double[] latLong = coordinate.ToRadians();
			geCoordinates c = new geCoordinates(new geAngle90(latLong[0] * 180.0 / Math.PI),
			                                    new geAngle180(latLong[1] * 180.0 / Math.PI));
			return c;
		}

		#endregion
	}
}
