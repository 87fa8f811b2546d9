/*
 * Holds one sensor reading: a radius, an angle, and the raw travel times in microseconds, all
 * checked and fixed when the object is constructed. It also converts a distance and a time into a
 * speed in meters per second. A reading whose only time is int.MaxValue marks a padding dummy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace RootDetectorConverter
{
	public class SoilSensorMeasurements
	{
		public SoilSensorMeasurements(double radiusInMeters, double angleInDegrees, List<int> measurementTimesInMicroseconds)
		{
			if ((double.IsNaN(radiusInMeters)) || (double.IsInfinity(radiusInMeters)) || (radiusInMeters <= 0)) throw new ArgumentOutOfRangeException("radiusInMeters", radiusInMeters, $"Invalid radius: {radiusInMeters}!");
			if ((double.IsNaN(angleInDegrees)) || (double.IsInfinity(angleInDegrees))) throw new ArgumentOutOfRangeException("angleInDegrees", angleInDegrees, $"Invalid angle: {angleInDegrees}!");
			if (measurementTimesInMicroseconds == null) throw new ArgumentNullException("measurementTimesInMicroseconds");
			
			this.RadiusInMeters = radiusInMeters;
			// The angle is folded into [0, 360): -90 becomes 270 and 720 becomes 0.
			this.AngleInDegrees = NormalizeAngle(angleInDegrees);
			// The list is copied, so later changes to the caller's list do not affect this
			// measurement.
			this.RawMeasurementTimesInMicroseconds = new ReadOnlyCollection<int>(measurementTimesInMicroseconds.ToArray());
		}
		public static SoilSensorMeasurements CreateFullCircleDummyMeasurement(double radiusInMeters, double angleInDegrees)
		{
			return new SoilSensorMeasurements(radiusInMeters, angleInDegrees, new int[]{int.MaxValue}.ToList());
		}
		
		
		private static double ConvertFromMicrosecondsToSeconds(double microseconds)
		{
			return microseconds / 1000000;
		}
		private static double NormalizeAngle(double degrees)
		{
			while (degrees < 0) degrees += 360;
			while (degrees >= 360) degrees -= 360;
			return degrees;
		}
		
		
		public double RadiusInMeters { get; }
		public double AngleInDegrees { get; }
		public ReadOnlyCollection<int> RawMeasurementTimesInMicroseconds { get; }
		
		
		public static double CalculateSpeed(double distanceInMeters, double timeInMicroseconds)
		{
			// 0.1 m over 2000 µs, which is 0.002 s, gives 50 m/s.
			return distanceInMeters / ConvertFromMicrosecondsToSeconds(timeInMicroseconds);
		}
		
		public bool HasNoRawMeasurementTimes => (this.RawMeasurementTimesInMicroseconds.Count == 0);
		
		/// <summary>
		/// A dummy is recognised only by this single marker value.
		/// </summary>
		public bool IsFullCircleDummyMeasurement => (this.RawMeasurementTimesInMicroseconds.Count == 1) && (this.RawMeasurementTimesInMicroseconds[0] == int.MaxValue);
	}
}
