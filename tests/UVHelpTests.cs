/*
 * Checks UVHelp's frame building and decoding on fixed strings, with no module or socket involved.
 */
using System.Text;
using PelteTor.Modules;

namespace PelteTor.Tests
{
    public class UVHelpTests
    {
        [Fact]
        public void CreatedFramePassesBothChecksumsUntilAByteChanges()
        {
            string frame = UVHelp.Create(50, 0, 4, "");
            // An empty value is padded to six spaces. The checksum is the byte sum of the first 12
            // characters mod 256: 282 for "!50004" plus 192 for the spaces gives 474, and 474 -
            // 256 = 218.
            Assert.Equal("!50004      218\n", frame);
            Assert.True(UVHelp.VerifyChecksum(frame));
            Assert.True(UVHelp.VerifyChecksum(Encoding.ASCII.GetBytes(frame)));

            string changed = frame.Replace("!50004", "!50005");
            Assert.False(UVHelp.VerifyChecksum(changed));
            Assert.False(UVHelp.VerifyChecksum(Encoding.ASCII.GetBytes(changed)));
        }

        [Fact]
        public void ComplementIsReadAs24BitTwosComplementInMilliAU()
        {
            Assert.Equal(1.5, UVHelp.ConvertComplementToMicroAU("0005DC"), 9);
            // 0x0005DC = 1500 gives 1.5. 0xFC2F70 = 16527216 has its top bit set, so 16527216 -
            // 16777216 = -250000 gives -250.
            Assert.Equal(-250, UVHelp.ConvertComplementToMicroAU("FC2F70"), 9);
        }

        [Fact]
        public void StatusGivesLampStateInBinaryAndCurrentWaveLength()
        {
            var state = new Dictionary<string, double>();
            Assert.True(UVHelp.ConvertToUVStatus(state, "010254"));
            Assert.Equal(1, state["UV灯状态"]);
            Assert.Equal(254, state["UV当前波长"]);
            Assert.False(UVHelp.ConvertToUVStatus(state, "21xxxx"));
        }

        [Fact]
        public void WaveLengthsAreReadPerAIAndZeroIsLeftOut()
        {
            var state = new Dictionary<string, double>();
            Assert.True(UVHelp.ConvertToWaveLength(state, "0", "280254", out List<string> keys));
            Assert.Equal(new[] { "UV波长2", "UV波长1" }, keys);
            Assert.Equal(280, state["UV波长2"]);
            Assert.Equal(254, state["UV波长1"]);

            // "  0" reads as 0, so UV波长2 is left out and keeps 280, and only UV波长1 is reported.
            Assert.True(UVHelp.ConvertToWaveLength(state, "0", "  0230", out keys));
            Assert.Equal(new[] { "UV波长1" }, keys);
            Assert.Equal(280, state["UV波长2"]);

            // For AI 1 the last three digits go to UV波长3.
            Assert.True(UVHelp.ConvertToWaveLength(state, "1", "  0300", out keys));
            Assert.Equal(new[] { "UV波长3" }, keys);
            Assert.Equal(300, state["UV波长3"]);

            Assert.False(UVHelp.ConvertToWaveLength(state, "0", "abc", out keys));
        }
    }
}
