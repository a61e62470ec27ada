using System.IO;
using Xunit;

namespace GaldaTro.Tests
{
    public class LoaderCommandLineTests
    {
        private static int Run(params string[] args)
        {
            // Calls the loader's entry point in-process and returns its exit code, so Main must
            // take string[] and return int.
            return (int)typeof(XMCLoader.Loader).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        [Fact]
        public void OptionsAreCheckedBeforeAnyUpdate()
        {
            string missing = Path.Combine(Path.GetTempPath(), "no-such-firmware.hex");
            Assert.Equal(2, Run());
            Assert.Equal(2, Run("-XYZ"));
            Assert.Equal(1, Run("-?"));
            // A missing firmware file gives its own code, 10, before any update starts.
            Assert.Equal(10, Run("-FW=" + missing));
            Assert.Equal(11, Run("-POS"));
            Assert.Equal(13, Run("-Q", "-NOZIP"));
        }
    }
}
