/*
 * Tests RadiusMeasurementGroup and SoilSensorMeasurements.CalculateSpeed. ToFullCircleGroup should
 * yield twelve measurements 30 degrees apart at the group's radius, keeping the real ones and
 * filling gaps, including the one before the first angle, with dummies. A single-measurement group
 * comes back as the same instance, and the constructor rejects empty groups and groups with mixed
 * radii.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RootDetectorConverter;
using Xunit;

namespace RootDetectorConverter.Tests
{
	public class RadiusMeasurementGroupTests
	{
		/// <summary>
		/// The twelve expected angles: 0, 30, and so on up to 330.
		/// </summary>
		private static readonly double[] FullCircleAngles = Enumerable.Range(0, 12).Select(i => i * 30d).ToArray();
		
		private static SoilSensorMeasurements Measurement(double radius, double angle)
		{
			return new SoilSensorMeasurements(radius, angle, new List<int> { 250 });
		}
		
		[Fact]
		public void ToFullCircleGroupFillsTheCircleWithDummies()
		{
			var real = new[] { Measurement(0.1, 0), Measurement(0.1, 30) };
			
			// The real measurements at 0 and 30 should be kept first, followed by ten dummies at
			// 60 to 330.
			var full = new RadiusMeasurementGroup(real).ToFullCircleGroup();
			
			Assert.Equal(FullCircleAngles, full.Measurements.Select(m => m.AngleInDegrees));
			Assert.Equal(real, full.Measurements.Take(2));
			Assert.All(full.Measurements.Skip(2), m => Assert.True(m.IsFullCircleDummyMeasurement));
			Assert.All(full.Measurements, m => Assert.Equal(0.1, m.RadiusInMeters));
		}
		
		[Fact]
		public void ToFullCircleGroupFillsTheGapBeforeTheFirstAngleFromZero()
		{
			// Real angles 90 to 180 leave dummies at 0 to 60 and at 210 to 330.
			var full = new RadiusMeasurementGroup(new[] { 90d, 120d, 150d, 180d }.Select(a => Measurement(0.1, a)).ToArray()).ToFullCircleGroup();
			
			Assert.Equal(FullCircleAngles, full.Measurements.Select(m => m.AngleInDegrees));
			// For each position, a measurement should be a dummy exactly when its angle lies
			// outside 90 to 180.
			Assert.Equal(full.Measurements.Select(m => (m.AngleInDegrees < 90) || (m.AngleInDegrees > 180)), full.Measurements.Select(m => m.IsFullCircleDummyMeasurement));
		}
		
		[Fact]
		public void SingleMeasurementGroupStaysAsItIs()
		{
			var group = new RadiusMeasurementGroup(Measurement(0.1, 45));
			
			// Assert.Same requires the very same object back, not a copy.
			Assert.Same(group, group.ToFullCircleGroup());
		}
		
		[Fact]
		public void ConstructorRejectsEmptyAndMixedRadiusGroups()
		{
			Assert.Throws<ArgumentException>(() => new RadiusMeasurementGroup());
			Assert.Throws<ArgumentException>(() => new RadiusMeasurementGroup(Measurement(0.1, 0), Measurement(0.2, 30)));
		}
		
		[Fact]
		public void CalculateSpeedGivesMetresPerSecond()
		{
			// 0.1 m in 250 microseconds is 0.1 / 0.00025 = 400 m/s, compared to 9 decimal places.
			Assert.Equal(400d, SoilSensorMeasurements.CalculateSpeed(0.1, 250), 9);
		}
	}
}
