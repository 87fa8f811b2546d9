using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace RootDetectorConverter
{
	/// <summary>
	/// Reads project XML whose root children come in repeating triples: radius, angle, then a times
	/// element with one child per time.
	/// </summary>
	public static class MeasurementFile
	{
		public static SoilSensorMeasurements[] LoadFrom(Stream stream, bool dispose)
		{
			if (stream == null) throw new ArgumentNullException("stream");
			
			List<SoilSensorMeasurements> measurements = new List<SoilSensorMeasurements>();
			
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.CloseInput = dispose;
			// CloseInput follows the dispose argument, so the caller's stream is closed here only
			// when dispose is true.
			using (XmlReader reader = XmlReader.Create(stream, settings))
			{
				XDocument doc = XDocument.Load(reader, LoadOptions.SetLineInfo);
				
				XElement radius = null;
				XElement angle = null;
				XElement times = null;
				
				int currentElementIndex = 0;
				
				// Child element names are not checked; only their position within the triple
				// matters.
				foreach (var child in doc.Root.Elements())
				{
					switch (currentElementIndex)
					{
						case 0:
							radius = child;
							break;
							
						case 1:
							angle = child;
							break;
							
						case 2:
							times = child;
							
							try
							{
								measurements.Add(Parse(radius, angle, times));
							}
							catch (Exception ex)
							{
								// The reported position is that of the times element of the
								// failing triple.
								IXmlLineInfo lineInfo = child;
								if ((lineInfo != null) && (lineInfo.HasLineInfo()))
								{
									throw new FormatException($"Failed to parse file at: Ln {lineInfo.LineNumber}; Col {lineInfo.LinePosition}!", ex);
								}
								else throw;
							}
							break;
					}
					
					currentElementIndex = ((currentElementIndex + 1) % 3);
				}
				
				// A trailing radius, or radius and angle, without a times element makes the whole
				// file invalid.
				if (currentElementIndex != 0) throw new FormatException("Unexpected tags at the end of the file!");
			}
			
			// Sorting by radius and then angle puts equal locations next to each other, which the
			// merge loop below relies on.
			measurements.Sort((x, y) =>
			                  {
			                  	int compare = x.RadiusInMeters.CompareTo(y.RadiusInMeters);
			                  	if (compare == 0) compare = x.AngleInDegrees.CompareTo(y.AngleInDegrees);
			                  	
			                  	return compare;
			                  });
			
			// i does not advance after a merge, so three or more entries at the same location
			// collapse into one.
			for (int i = 1; i < measurements.Count; )
			{
				if ((measurements[i-1].RadiusInMeters == measurements[i].RadiusInMeters) && (measurements[i-1].AngleInDegrees == measurements[i].AngleInDegrees))
				{
					measurements[i-1] = Merge(measurements[i-1], measurements[i]);
					measurements.RemoveAt(i);
				}
				else i++;
			}
			
			return measurements.ToArray();
		}
		
		
		private static SoilSensorMeasurements Parse(XElement radius, XElement angle, XElement times)
		{
			if (radius == null) throw new ArgumentNullException("radius");
			if (angle == null) throw new ArgumentNullException("angle");
			if (times == null) throw new ArgumentNullException("times");
			
			double radiusInMeters;
			// Decimal commas are accepted by swapping them for points before parsing with the
			// invariant culture.
			if (!double.TryParse(radius.Value?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out radiusInMeters)) throw new FormatException($"Unable to parse radius: \"{radius.Value}\"!");
			
			double angleInDegrees;
			if (!double.TryParse(angle.Value?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out angleInDegrees)) throw new FormatException($"Unable to parse angle: \"{angle.Value}\"!");
			
			List<int> timesInMicroseconds = new List<int>();
			
			foreach (var time in times.Elements())
			{
				int timeInMicroseconds;
				// Times must be plain integers, and one bad value fails the whole file. Values
				// equal to 28 are dropped.
				if (int.TryParse(time.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out timeInMicroseconds))
				{
					if (timeInMicroseconds != 28) timesInMicroseconds.Add(timeInMicroseconds);
				}
				else throw new FormatException($"Unable to parse time: \"{time.Value}\"!");
			}
			
			return new SoilSensorMeasurements(radiusInMeters, angleInDegrees, timesInMicroseconds);
		}
		
		
		private static SoilSensorMeasurements Merge(SoilSensorMeasurements m1, SoilSensorMeasurements m2)
		{
			if (m1 == null) throw new ArgumentNullException("m1");
			if (m2 == null) throw new ArgumentNullException("m2");
			
			if ((m1.RadiusInMeters != m2.RadiusInMeters) ||
			    (m1.AngleInDegrees != m2.AngleInDegrees))
			{
				throw new ArgumentException("The measurements are not for the same location!");
			}
			
			// Times are concatenated in order, with duplicates kept.
			return new SoilSensorMeasurements(m1.RadiusInMeters, m1.AngleInDegrees, m1.RawMeasurementTimesInMicroseconds.Concat(m2.RawMeasurementTimesInMicroseconds).ToList());
		}
	}
}
