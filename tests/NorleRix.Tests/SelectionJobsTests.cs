using NorleRix.Features;
using Xunit;
using static NorleRix.Tests.Host;

namespace NorleRix.Tests
{
    public class SelectionJobsTests
    {
        [Fact]
        public void DistanceAzimuth_CopiesOneLinePerRow()
        {
            var ws = Sheet(Row(116.0, 39.0, 116.0, 40.0), Row(116.0, 39.0, 117.0, 39.0));
            Select(ws, 1, 1, 2, 4);
            ClearClipboard();
            var seen = Run(TableCalcActions.CalculateDistanceAzimuth);
            var lines = Clipboard.Split('\n');
            Assert.Equal(2, lines.Length);
            Assert.StartsWith("111", lines[0]);
            Assert.EndsWith("\t0.00", lines[0]);
            Assert.EndsWith("\t89.69", lines[1]);
            Assert.Contains(seen, s => s.Contains("成功 2 行"));
        }
    }
}
