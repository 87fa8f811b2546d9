/*
 * Holds the measurements taken at one radius, sorted by angle, and can pad them with dummy
 * measurements so the angles cover the whole circle evenly. The angle step is estimated as the
 * median gap between neighbouring angles. The stretch from 0° to the first angle and from the last
 * angle to 360° count as gaps too. ToFullCircleGroup walks those gaps, splits any that span at
 * least two steps by inserting dummies, and builds a new group from the result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MathNet.Numerics.Statistics;

namespace RootDetectorConverter
{
	public class RadiusMeasurementGroup
	{
		public RadiusMeasurementGroup(params SoilSensorMeasurements[] measurements)
		{
			if (measurements == null) throw new ArgumentNullException("measurements");
			if (measurements.Length == 0) throw new ArgumentException("Empty groups are not valid!");
			
			for (int i = 1; i < measurements.Length; i++)
			{
				if (measurements[i].RadiusInMeters != measurements[0].RadiusInMeters) throw new ArgumentException("All measurements must have the same radius!");
			}
			
			// The members are copied into an array sorted by ascending angle, and the gap logic
			// relies on that order.
			this.Measurements = new ReadOnlyCollection<SoilSensorMeasurements>(measurements.OrderBy(m => m.AngleInDegrees).ToArray());
		}
		
		public ReadOnlyCollection<SoilSensorMeasurements> Measurements { get; }
		
		public double RadiusInMeters => this.Measurements[0].RadiusInMeters;
		
		public double AngleIncrement
		{
			get
			{
				if (this.Measurements.Count == 1) throw new InvalidOperationException();
				// Angles 0, 90 and 180 give gaps 0, 90, 90 and 180, so the median is 90. A single
				// measurement has no step and throws.
				return ArrayStatistics.MedianInplace(this.GetAllGaps().Select(g => g.AngleDistance).ToArray());
			}
		}
		
		private AngleGap[] GetAllGaps()
		{
			// There are Count+1 gaps: a leading gap from 0° (null start), one between each
			// neighbouring pair, and a trailing gap to 360° (null end).
			AngleGap[] gaps = new AngleGap[this.Measurements.Count+1];
			
			for (int i = 0; i <= this.Measurements.Count; i++)
			{
				if (i == 0) gaps[i] = new AngleGap(null, this.Measurements[0]);
				else if (i == this.Measurements.Count) gaps[i] = new AngleGap(this.Measurements[this.Measurements.Count-1], null);
				else gaps[i] = new AngleGap(this.Measurements[i-1], this.Measurements[i]);
			}
			
			return gaps;
		}
		
		
		private struct AngleGap
		{
			internal AngleGap(SoilSensorMeasurements start, SoilSensorMeasurements end)
			{
				// A gap needs two distinct ends, so equal references, including two nulls, are
				// rejected.
				if (start == end) throw new ArgumentException("The two arguments may not be the same. This may also happen if both are null.");
				
				this.Start = start;
				this.End = end;
			}
			
			
			internal SoilSensorMeasurements Start { get; }
			internal SoilSensorMeasurements End { get; }
			
			internal double AngleDistance
			{
				get
				{
					if (this.Start == null) return this.End.AngleInDegrees;
					else if (this.End == null) return 360 - this.Start.AngleInDegrees;
					else return Math.Abs(this.End.AngleInDegrees - this.Start.AngleInDegrees);
				}
			}
			
			
			public override string ToString()
			{
				var startString = (this.Start == null) ? string.Empty : this.Start.AngleInDegrees.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "°";
				var endString = (this.End == null) ? string.Empty : this.End.AngleInDegrees.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "°";
				
				return startString + ".." + endString;
			}
		}
		
		public RadiusMeasurementGroup ToFullCircleGroup()
		{
			if (this.Measurements.Count == 1) return this;
			
			double angleInc = this.AngleIncrement;
			List<AngleGap> gaps = this.GetAllGaps().ToList();
			for (int i = 0; i < gaps.Count; )
			{
				var gap = gaps[i];
				
				// Gaps smaller than twice the step are kept. A larger gap is split, and its
				// remainder is checked again at the next index until it fits. With angles 0, 90,
				// 180 and a step of 90, the trailing gap 180..360 (length 180) gets a dummy at
				// 270, leaving 270..360 (length 90).
				if (gap.AngleDistance < angleInc * 2) i++;
				else
				{
					if (gap.Start == null)
					{
						// The leading gap gets a dummy at 0° as its start. i does not advance, so
						// the same gap, now measured from 0°, is checked again and may be split
						// further.
						gap = new AngleGap(SoilSensorMeasurements.CreateFullCircleDummyMeasurement(this.RadiusInMeters, 0), gap.End);
						gaps[i] = gap;
					}
					else
					{
						var newGap = new AngleGap(gap.Start, SoilSensorMeasurements.CreateFullCircleDummyMeasurement(this.RadiusInMeters, gap.Start.AngleInDegrees + angleInc));
						gap = new AngleGap(newGap.End, gap.End);
						
						gaps[i] = gap;
						gaps.Insert(i, newGap);
						i++;
					}
				}
			}
			
			List<SoilSensorMeasurements> measurements = new List<SoilSensorMeasurements>();
			// The rebuilt list is the first gap's start (a leading dummy, if one was added)
			// followed by every gap's end; the constructor sorts it again.
			if (gaps[0].Start != null) measurements.Add(gaps[0].Start);
			foreach (var gap in gaps) if (gap.End != null) measurements.Add(gap.End);
			
			return new RadiusMeasurementGroup(measurements.ToArray());
		}
	}
}
