using System;
using System.IO;
using Xunit;

namespace Norneto.Tests
{
    public class DisplayTests
    {
        public DisplayTests()
        {
            // xunit runs a shadow copy of Norneto.exe: Mono looks for the stand-in libraries beside it.
            string shadow = Path.GetDirectoryName(typeof(ForegroundWindow).Assembly.Location);
            foreach (string so in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "lib*.so"))
            {
                string to = Path.Combine(shadow, Path.GetFileName(so));
                if (!File.Exists(to)) File.Copy(so, to);
            }
        }

        [Fact]
        public void Tmp()
        {
            Environment.SetEnvironmentVariable("WIN32_STUB_FOREGROUND", "Mein Spiel");
            string t = ForegroundWindow.Title(out bool d);
            Assert.Equal("Mein Spiel", t); Assert.False(d); Assert.True(ForegroundWindow.IsFullscreen());
            Environment.SetEnvironmentVariable("WIN32_STUB_FOREGROUND", null);
            t = ForegroundWindow.Title(out d);
            Assert.Equal("", t); Assert.True(d); Assert.False(ForegroundWindow.IsFullscreen());
        }
    }
}
