using System;
using System.Collections.Generic;

namespace Mivatix.Crs
{
	/// <summary>
	/// Calculate translocated lines and make their corner
	/// rounded.
	/// </summary>
	public static class LineTranslocator
	{
		/// <summary>
		/// Large offsets are applied in steps of this size, each followed by corner joining and
		/// cusp removal.
		/// </summary>
		private const float STEPSIZE = 20f;
		private const float ARC_THRESHOLD = 2f;
		private const float CHORD_THRESHOLD = 2f;

		/// <summary>
		/// Translocate input line an given distance.
		/// </summary>
		/// <remarks>
		/// The result number of coordinates can differ from the input
		/// number.
		/// </remarks>
		/// <exception cref="System.ArgumentException">
		/// Is thrown for invalid input coordinates.
		/// </exception>
		/// <exception cref="System.Exception">
		/// Is thrown for failed line translocation.
		/// </exception>
		/// <param name="input">
		/// Input coordinates, must contain 2 or more nonidentical
		/// coordinates.
		/// </param>
		/// <param name="offset">
		/// Offset for translocated line.
		/// </param>
		/// <returns>Translocated coordinates.</returns>
		public static Cartesian[] Translocate(Cartesian[] input, float offset)
		{
			if (input == null)
			{
				throw new System.ArgumentException("Input coordinates not set.");
			}
			if (input.Length < 2)
			{
				throw new System.ArgumentException("Insufficient input coordinates.");
			}

			// Make sure the input line lacks consecutive identical
			// coordinates since these will complicate the offset.
			CrsDefs.RemoveDuplicates(ref input);

			// The test runs on the deduplicated line; segments that only touch at an end also
			// count as crossing.
			if (CrsDefs.IsSelfIntersecting(input))
			{
				throw new System.ArgumentException("Input line is self intersecting.");
			}

			if (offset == 0.0f)
			{
				// A zero offset returns the deduplicated array, not the caller's array.
				return input;
			}

			Cartesian[] output;
			if (input.Length == 2)
			{
				output = TranslocateLineSegment(input, offset);
			}
			else
			{
				// Closed only when first and last points match after deduplication.
				if (input[0] == input[input.Length - 1])
				{
					output = TranslocatePolygon(input, offset);
				}
				else
				{
					output = TranslocatePolyline(input, offset);
				}
			}

			if (output == null)
			{
				throw new System.Exception("The resulting translocated line is invalid");
			}
			return output;
		}

		/// <summary>
		/// Translocate a line segment.
		/// </summary>
		private static Cartesian[] TranslocateLineSegment(Cartesian[] input, float offset)
		{
			return CrsDefs.TranslateLineSegment(input, offset);
		}

		/// <summary>
		/// Translocate polyline that might be a closed loop.
		/// </summary>
		private static Cartesian[] TranslocatePolyline(Cartesian[] input, float offset)
		{
			// Example: offset 45 gives two steps of 20 and remainder 5; offset -45 gives two steps
			// of -20 and remainder -5, since % keeps the dividend's sign. An offset below 20 uses
			// only the remainder.
			int iterations = (int)(Math.Abs(offset) / STEPSIZE);
			float stepOffset = (offset < 0) ? -STEPSIZE : STEPSIZE;
			float remainder = offset % STEPSIZE;

			// Offsets shorter than STEPSIZE
			Cartesian[] offsetSegments;
			Cartesian[] newCoords = input;

			for (int i = 0; i < iterations; ++i)
			{
				offsetSegments = TranslateAllSegments(newCoords, stepOffset);
				try
				{
					// The reference points are trimmed together with the segments, keeping one
					// reference segment per pair of segment points for the joining step.
					RemoveWhiskers(ref offsetSegments, ref newCoords);
				}
				catch (Exception ex)
				{
					Console.WriteLine(String.Format("Error in RemoveWhiskers(): {0}", ex.Message));
					// throw; rethrows with the original stack trace after logging.
					throw;
				}

				try
				{
					newCoords = ConnectTranslatedSegments(offsetSegments, newCoords, Math.Abs(stepOffset), false);
				}
				catch (Exception ex)
				{
					Console.WriteLine(String.Format("Error in ConnectTranslatedSegments(): {0}", ex.Message));
					throw;
				}
				newCoords = RemoveCusps(newCoords, false);
			}

			if (remainder != 0.0f)
			{
				offsetSegments = TranslateAllSegments(newCoords, remainder);
				try
				{
					RemoveWhiskers(ref offsetSegments, ref newCoords);
				}
				catch (Exception ex)
				{
					Console.WriteLine(String.Format("Error in RemoveWhiskers(): {0}", ex.Message));
					throw;
				}

				try
				{
					newCoords = ConnectTranslatedSegments(offsetSegments, newCoords, Math.Abs(remainder), false);
				}
				catch (Exception ex)
				{
					Console.WriteLine(String.Format("Error in ConnectTranslatedSegments(): {0}", ex.Message));
					throw;
				}
				newCoords = RemoveCusps(newCoords, false);
			}

			return newCoords;
		}

		/// <summary>
		/// Translocate a closed polygon.
		/// </summary>
		private static Cartesian[] TranslocatePolygon(Cartesian[] input, float offset)
		{
			int iterations = (int)(Math.Abs(offset) / STEPSIZE);
			float stepOffset = (offset < 0) ? -STEPSIZE : STEPSIZE;
			float remainder = offset % STEPSIZE;

			// Offsets shorter than STEPSIZE
			Cartesian[] offsetSegments;
			Cartesian[] newCoords = input;

			for (int i = 0; i < iterations; ++i)
			{
				// Unlike polylines, polygons get no whisker removal.
				offsetSegments = TranslateAllSegments(newCoords, stepOffset);

				newCoords =
						ConnectTranslatedSegments(offsetSegments, newCoords, Math.Abs(stepOffset), true);
				newCoords = RemoveCusps(newCoords, true);
			}

			if (remainder != 0.0f)
			{
				offsetSegments = TranslateAllSegments(newCoords, remainder);

				newCoords =
						ConnectTranslatedSegments(offsetSegments, newCoords, Math.Abs(remainder), true);
				newCoords = RemoveCusps(newCoords, true);
			}

			return newCoords;
		}

		private static Cartesian[] TranslateAllSegments(Cartesian[] input, float offset)
		{
			// Handle separate segments
			int n = input.Length - 1;
			Cartesian[] lineCoordinates = new Cartesian[2];
			// Segment i lands at indices 2i and 2i+1; lineCoordinates can be reused because
			// TranslateLineSegment returns a new array.
			Cartesian[] offsetSegments = new Cartesian[2 * n];
			int j = 0;

			for (int i = 0; i < n; ++i)
			{
				lineCoordinates[0] = input[i];
				lineCoordinates[1] = input[i + 1];

				Cartesian[] translatedSegment = CrsDefs.TranslateLineSegment(lineCoordinates, offset);

				offsetSegments[j] = translatedSegment[0];
				offsetSegments[j + 1] = translatedSegment[1];
				j += 2;
			}

			return offsetSegments;
		}

		/// <summary>
		/// Connect segments that may have internal intersections.
		/// </summary>
		private static Cartesian[] ConnectTranslatedSegments(Cartesian[] input, Cartesian[] reference,
				float radius, bool isPolygon)
		{
			int limit;
			List<Cartesian> result = new List<Cartesian>();

			if (isPolygon)
			{
				// Pairs (i, i + 2) are joints between consecutive segments. Example with 3
				// segments (6 points): a polyline gets limit 3, joints at i = 0 and 2; a polygon
				// gets limit 5, and i = 4 wraps j to 0, joining the last segment to the first.
				limit = input.Length - 1;
			}
			else
			{
				limit = input.Length - 3;
			}

			// Start coordinate appended if Polyline
			if (!isPolygon)
			{
				// A polyline keeps its shifted start point; the first joint supplies the next
				// point.
				result.Add(input[0]);
			}

			for (int i = 0; i < limit; i += 2)
			{
				int j = (i + 2) % input.Length;
				int k = (i + 3) % input.Length;
				Cartesian[] segment1 = new Cartesian[] { input[i], input[i + 1] };
				Cartesian[] segment2 = new Cartesian[] { input[j], input[k] };

				// Pass pointer to avoid instatiation.
				double[] interData = CrsDefs.IntersectionTerms(segment1, segment2);

				double a = interData[0] / interData[2];
				double b = interData[1] / interData[2];
				// Inner corner: the shifted segments overlap, so both are cut at their crossing.
				if (a >= 0 & a <= 1 && b >= 0 & b <= 1)
				{
					// The inner intersection case.
					result.Add(CrsDefs.IntersectionCoord(interData, input[i]));
				}
				else if (a > 1 && b < 0)
				{
					// The outer intersection case.
					double d = CrsDefs.Distance2D(input[i + 1], input[j]);
					// Outer corner: the lines meet past the end of segment1 and before the start
					// of segment2, leaving a gap bridged by a Bezier through the crossing, about
					// one point per 2 m; a 9 m gap gives 4 points.
					Cartesian ic = CrsDefs.IntersectionCoord(interData, input[i]);
					if (d > 2)  // If length is less than 2 m, the corner will not be rounded.
					{
						Cartesian[] bezierVerticies = new Cartesian[]{ input[i + 1], ic, input[j] };

						int numArcVerticies;
						numArcVerticies = (int)(d / 2);
						Cartesian[] bezierCurve = CrsDefs.QuadraticBezier(bezierVerticies, numArcVerticies);

						// The corner segment is appended
						for (int m = 0; m < bezierCurve.Length; ++m)
						{
							result.Add(bezierCurve[m]);
						}
					}
					else
					{
						result.Add(ic);
					}
				}
				else
				{
					// Any other relation keeps both shifted endpoints.
					result.Add(input[i + 1]);
					result.Add(input[j]);
				}
			}

			// End coordinate appended if Polyline
			if (!isPolygon)
			{
				result.Add(input[input.Length - 1]);
			}

			// Close polygon at end if needed
			if (isPolygon)
			{
				// A polygon has no separate start point, so it is closed with its first joint.
				if (!result[0].Equals(result[result.Count - 1]))
				{
					result.Add(result[0]);
				}
			}

			return result.ToArray();
		}

		/// <summary>
		/// Calculate intermediate coordinates in an arc.
		/// </summary>
		private static Cartesian[] CalculateArcCoordinates(Cartesian p1, Cartesian center, Cartesian p2,
				float radius, double arcAngle)
		{
			// Mean length between vertecies in the arc is 2 m (1 m at beginning and end.)
			double l = arcAngle * radius;
			// One point per 2 m of arc, at least one. Example: a quarter turn at radius 20 is
			// about 31.4 m, giving 15 points spaced pi/32 apart.
			int n = (int)(l / 2);
			if (n == 0)
			{
				n = 1;
			}

			// Heading from arc center to p1 and from arc center to p2.
			double h1 = CrsDefs.LineHeading(center, p1);
			double h2 = CrsDefs.LineHeading(center, p2);

			// If h1 % arcAngle = h2 the direction is positive and in this case
			// direction = 1 else direction = -1
			int direction = -1;
			// Headings run clockwise, so direction is +1 when turning clockwise from h1 by
			// arcAngle reaches h2; rounding to 6 decimals absorbs float error.
			if (Math.Round((h1 + arcAngle) % (2 * Math.PI), 6) == Math.Round(h2, 6))
			{
				direction = 1;
			}

			// Dividing by n + 1 leaves p1 and p2 themselves out of the result.
			double arcOffsetAngle = arcAngle / (n + 1);
			Cartesian[] arcCoordinates = new Cartesian[n];

			for (int i = 1; i <= n; ++i)
			{
				double h = h1 + (i * direction * arcOffsetAngle);

				// Correct for circularity.
				h = (h + 2 * Math.PI) % (2 * Math.PI);

				// Sin for X and Cos for Y because headings are measured from north.
				arcCoordinates[i - 1].X = center.X + radius * Math.Sin(h);
				arcCoordinates[i - 1].Y = center.Y + radius * Math.Cos(h);
			}

			return arcCoordinates;
		}

		/// <summary>
		/// Removes initial intersections between the front-most
		/// translated segments of a translated line at any retreat.
		/// </summary>
		/// <param name="input">The translated line segments</param>
		/// <param name="reference">The reference coordinates.</param>
		private static void RemoveWhiskers(ref Cartesian[] input,
				ref Cartesian[] reference)
		{
			int i;

			bool done = false;
			List<Cartesian> refList = new List<Cartesian>();
			List<Cartesian> inputList = new List<Cartesian>();

			for (i = 0; i < input.Length; ++i)
			{
				inputList.Add(input[i]);
			}

			for (i = 0; i < reference.Length; ++i)
			{
				refList.Add(reference[i]);
			}

			do
			{
				int inputIndexLast = inputList.Count - 1;

				// Both considered segments must be clipped for this method
				// to have effect, so length must be at least 3
				if (inputIndexLast < 3)
				{
					break;
				}

				Cartesian[] segment1 = new Cartesian[] { inputList[0], inputList[1] };

				for (i = 2; i < inputIndexLast; i += 2)
				{
					done = true;

					Cartesian[] segment2 = new Cartesian[] { inputList[i], inputList[i + 1] };

					// Pass pointer to avoid instatiation.
					double[] interData = CrsDefs.IntersectionTerms(segment1, segment2);

					double a = interData[0] / interData[2];
					// a < 0 means the later segment crosses the backward extension of the first
					// one, behind its start; b strictly inside 0..1 means the crossing lies on
					// that later segment.
					if (a >= 0)
					{
						continue;
					}
					double b = interData[1] / interData[2];

					if (b > 0 & b < 1)
					{
						// Remove the first two coordinates.
						inputList.RemoveRange(0, 2);
						// One reference point per dropped segment keeps both lists in step; the
						// scan then restarts with the new first segment.
						refList.RemoveAt(0);

						done = false;
						break;
					}
				}
			} while (!done);

			do
			{
				int inputIndexLast = inputList.Count - 1;
				int refIndexLast = refList.Count - 1;

				// Both considered segments must be clipped for this method
				// to have effect, so length must be at least 3
				if (inputIndexLast < 3)
				{
					break;
				}
				// segment1 runs backwards from the last point, so a < 0 here means beyond the
				// line's end.
				Cartesian[] segment1 = new Cartesian[]{ inputList[inputIndexLast],
						inputList[inputIndexLast - 1] };

				for (i = inputIndexLast - 2; i > 0; i -= 2)
				{
					done = true;

					Cartesian[] segment2 = new Cartesian[]{ inputList[i], inputList[i - 1] };

					// Pass variable to avoid instatiation.
					double[] interData = CrsDefs.IntersectionTerms(segment1, segment2);

					double a = interData[0] / interData[2];
					if (a >= 0)
					{
						continue;
					}

					double b = interData[1] / interData[2];
					if (b > 0 & b < 1)
					{
						// Clip final part of line.
						inputList.RemoveRange(inputIndexLast - 1, 2);
						refList.RemoveAt(refIndexLast);

						done = false;
						break;
					}
				}
			} while (!done);

			input = inputList.ToArray();
			reference = refList.ToArray();
			return;
		}

		/// <summary>
		/// Internal segments inside an polyline may show some unwanted internal
		/// intersections, these are removed in this method.
		/// </summary>
		/// <param name="input">
		/// </param>
		/// <param name="isPolygon"></param>
		private static Cartesian[] RemoveCusps(Cartesian[] input, bool isPolygon)
		{
			int i;
			Cartesian intersectionCoordinate = new Cartesian();
			List<Cartesian> inputList = new List<Cartesian>();

			for (i = 0; i < input.Length; ++i)
			{
				inputList.Add(input[i]);
			}

			i = 0;
			while (i < inputList.Count - 1)
			{
				Cartesian[] segment1 = new Cartesian[] { inputList[i], inputList[i + 1] };
				// 0 means no crossing; a real hit is always at j >= i + 2.
				int intersectionIndex = 0;

				for (int j = i + 2; j < inputList.Count - 1; ++j)
				{
					Cartesian[] segment2 = new Cartesian[] { inputList[j], inputList[j + 1] };

					// Pass pointer to avoid instatiation.
					double[] interData = CrsDefs.IntersectionTerms(segment1, segment2);

					double a = interData[0] / interData[2];

					// Open bounds ignore touching at endpoints, including the shared joint points.
					if (a > 0 & a < 1)
					{
						double b = interData[1] / interData[2];
						if (b > 0 & b < 1)
						{
							intersectionIndex = j;
							intersectionCoordinate = CrsDefs.IntersectionCoord(interData, inputList[i]);
							break;
						}
					}
				}

				if (intersectionIndex != 0)
				{
					// Example: i = 1 and a hit at 4 removes points 2..4 and puts the crossing at
					// 2, cutting out the loop between the two segments.
					int indicesRemovedInner = intersectionIndex - i;
					int indicesRemovedOuter = (inputList.Count - intersectionIndex) + i;

					// For a polygon the side with fewer points is removed; a polyline always drops
					// the loop between the two segments.
					if (indicesRemovedInner <= indicesRemovedOuter | !isPolygon)
					{
						inputList.RemoveRange(i + 1, intersectionIndex - i);
						inputList.Insert(i + 1, intersectionCoordinate);
					}
					else
					{
						inputList.RemoveRange(intersectionIndex + 1, (inputList.Count - (intersectionIndex + 1)));
						inputList.RemoveRange(0, i + 1);
						// The kept loop is rotated so the crossing is its start and end, and the
						// scan starts over.
						inputList.Insert(0, intersectionCoordinate);
						inputList.Add(intersectionCoordinate);

						i = 0;
					}
				}
				else
				{
					// i only advances when no crossing was found, so a shortened segment is
					// checked again.
					++i;
				}
			}

			// Close polygon at end if needed
			if (isPolygon)
			{
				if (!inputList[0].Equals(inputList[inputList.Count - 1]))
				{
					inputList.Add(inputList[0]);
				}
			}

			return inputList.ToArray();
		}
	}
}
