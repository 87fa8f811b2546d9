/*
 * Tests MeasurementFile.LoadFrom on XML built in memory. Element names vary between tests and are
 * not checked; values are read in order as radius, angle and a list of times. The tests cover
 * sorting, dropping the time 28, comma decimals, angle normalisation, merging of equal locations,
 * and FormatException on bad input.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using RootDetectorConverter;
using Xunit;

namespace RootDetectorConverter.Tests
{
	public class MeasurementFileTests
	{
		private static SoilSensorMeasurements[] Load(string xml)
		{
			return MeasurementFile.LoadFrom(new MemoryStream(Encoding.UTF8.GetBytes(xml)), true);
		}
		
		[Fact]
		public void LoadFromReadsTriplesSortedByRadiusThenAngle()
		{
			// The triples (0.2, 30), (0.1, 90) and (0.1, 0) should come back as (0.1, 0), (0.1,
			// 90), (0.2, 30).
			var measurements = Load("<Project><Radius>0.2</Radius><Angle>30</Angle><Times><Time>500</Time></Times>" +
			                        "<Radius>0.1</Radius><Angle>90</Angle><Times><Time>250</Time><Time>260</Time></Times>" +
			                        "<Radius>0.1</Radius><Angle>0</Angle><Times /></Project>");
			
			Assert.Equal(new[] { 0.1, 0.1, 0.2 }, measurements.Select(m => m.RadiusInMeters));
			Assert.Equal(new[] { 0d, 90d, 30d }, measurements.Select(m => m.AngleInDegrees));
			Assert.True(measurements[0].HasNoRawMeasurementTimes);
			Assert.Equal(new[] { 250, 260 }, measurements[1].RawMeasurementTimesInMicroseconds);
		}
		
		[Fact]
		public void LoadFromDropsTime28ReadsCommaDecimalsNormalisesAnglesAndMergesSameLocation()
		{
			// Both triples have radius 0.1, and -45 normalises to 315, so they merge into one
			// location; 28 is dropped, leaving times 250 and 300 in no asserted order.
			var measurements = Load("<p><r>0,1</r><a>-45</a><t><x>28</x><x>250</x></t>" +
			                        "<r>0.1</r><a>315</a><t><x>300</x></t></p>");
			
			var measurement = Assert.Single(measurements);
			Assert.Equal(0.1, measurement.RadiusInMeters);
			Assert.Equal(315d, measurement.AngleInDegrees);
			Assert.Equal(new[] { 250, 300 }, measurement.RawMeasurementTimesInMicroseconds.OrderBy(t => t));
		}
		
		[Fact]
		public void LoadFromRejectsUnparsableValuesAndIncompleteTriples()
		{
			var badValue = Assert.Throws<FormatException>(() => Load("<p>\n<r>0.1</r><a>0</a><t />\n<r>0.1</r><a>x</a>\n <t />\n</p>"));
			Assert.Contains("Ln 4; Col 3", badValue.Message);
			
			// The second triple has a radius and an angle but no times.
			Assert.Throws<FormatException>(() => Load("<p><r>0.1</r><a>0</a><t /><r>0.2</r><a>0</a></p>"));
		}
	}
}
