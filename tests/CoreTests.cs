/*
 * Checks that DialMath reads 15:00 back from a 15:00 sun at latitude 30 on a plate turned 40
 * degrees, and finds no reading for 03:00.
 */
using Sundial.Core;
using Xunit;

namespace Sundial.Tests
{
    public class CoreTests
    {
        [Fact]
        public void DialReadsTheHourOfTheSunOnAnyTurnedPlate()
        {
            var toward = SunModel.SunDirection(15.0 / 24, 30);
            Assert.True(DialMath.Read(DialMath.FromPlate(toward, 40), 40, 30, out double hours));
            Assert.Equal(15.0, hours, 6);
            Assert.False(DialMath.Read(SunModel.SunDirection(3.0 / 24, 30), 0, 30, out _));
        }
    }
}
