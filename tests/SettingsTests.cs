using System;
using System.IO;
using Xunit;

namespace Norneto.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void CrosshairCodeRoundTripsAndRejectsForeignText()
        {
            var c = new CrosshairSpec { Style = 5, Size = 7.5, Opacity = 80, OffsetX = -12.25, Outline = true, Dot = true };
            var back = CrosshairSpec.FromCode(c.ToCode() + "\r\n");
            Assert.Equal(c.ToCode(), back.ToCode());
            Assert.Null(CrosshairSpec.FromCode("0;P;c;5"));
        }
    }
}
