/*
 * Runs the PRISARIX module against a TcpListener that plays the detector. The test reads the
 * module's 16-byte request frames, where index 3 is the AI and 4-5 the PFC, and writes hand-made
 * answers, then checks the decoded values and the frames that method values and a lamp command
 * produce. It ends by closing the link and waiting on the module state and the errors held by the
 * process-wide ErrorHandler.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using PelteTor.DataDef;
using PelteTor.Modules;
using static PelteTor.DataDef.ModuleDef;
using static PelteTor.DataDef.MtdValue;

namespace PelteTor.Tests
{
    // The only test that runs the module: NetMQ's monitor address in UV.cs allows one running module per process.
    public class DetectorLinkTests
    {
        /// <summary>
        /// Checks the ErrorHandler singleton, so an error raised earlier in the same process for
        /// module 1003 counts too.
        /// </summary>
        static bool Raised(int errorId)
        {
            return ErrorHandler.GetInstance().Status.Any(x => x.Cfg.ModuleId == 1003 && x.Cfg.ErrorId == errorId);
        }

        /// <summary>
        /// Read may return fewer bytes than asked, so it loops until all 16 are in. A zero return
        /// means the peer closed, and the 10000 ms ReadTimeout set below makes a stalled read throw
        /// instead of hanging.
        /// </summary>
        static string ReadFrame(NetworkStream stream)
        {
            byte[] frame = new byte[16];
            for (int read = 0; read < 16;)
            {
                int n = stream.Read(frame, read, 16 - read);
                Assert.True(n > 0, "the module closed the connection");
                read += n;
            }
            return Encoding.ASCII.GetString(frame);
        }

        // Reads frames until one with this PFC and returns it; polls in between are passed over.
        static string ReadUntil(NetworkStream stream, string pfc, params string[] unwanted)
        {
            // A frame whose PFC is in unwanted fails the test before the wanted one arrives.
            while (true)
            {
                string frame = ReadFrame(stream);
                Assert.DoesNotContain(frame.Substring(4, 2), unwanted);
                if (frame.Substring(4, 2) == pfc)
                {
                    return frame;
                }
            }
        }

        static MtdValue Method(string name, params (string, object)[] values)
        {
            MtdValue value = new MtdValue() { Name = name };
            value.Params.AddRange(values.Select(x => new ParamValue() { Name = x.Item1, Value = x.Item2 }));
            return value;
        }

        [Fact]
        public void ModulePollsDecodesSetsAndFollowsTheLink()
        {
            // Port 0 lets the system choose a free port. The Replace calls take effect only if the
            // shipped file holds exactly these elements; they also cut NetMQTimerInterval from 2
            // to 0.2.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string cfg = PRISARIXTests.ShippedCfg()
                .Replace("<Port>8080</Port>", $"<Port>{((IPEndPoint)listener.LocalEndpoint).Port}</Port>")
                .Replace("<NetMQTimerInterval>2</NetMQTimerInterval>", "<NetMQTimerInterval>0.2</NetMQTimerInterval>");
            PRISARIX uv = new PRISARIX();
            var changed = new ConcurrentDictionary<string, double>();
            uv.DataChanged += datas => datas.ForEach(x => changed[x.Name] = x.Value);
            Assert.True(uv.Init(cfg, null));
            uv.Run();

            // The module is the TCP client here, so its connection can be accepted only after Run.
            Task<TcpClient> accept = listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(10000));
            TcpClient detector = accept.Result;
            NetworkStream stream = detector.GetStream();
            stream.ReadTimeout = 10000;
            Assert.True(SpinWait.SpinUntil(() => uv.GetState() == ModuleState.Connected && Raised(2), 10000));
            Assert.False(Raised(1));

            string[] polls = Enumerable.Range(0, 6).Select(_ => ReadFrame(stream)).ToArray();
            // The first six frames are the polls: PFC 90 for AI 0, 1 and 2, then 04 for AI 0 and
            // 09 for AI 0 and 1.
            Assert.Equal(new[] { "090", "190", "290", "004", "009", "109" }, polls.Select(x => x.Substring(3, 3)));
            Assert.All(polls, x => Assert.True(UVHelp.VerifyChecksum(x)));

            // Garbage, then a whole frame and the first part of another; its rest follows once the whole one is read.
            string status = UVHelp.Create(50, 0, 4, "010254");
            // The stray "!5" starts a false frame that must be skipped. The 09 answer "280254" for
            // AI 0 yields UV波长2 = 280 and UV波长1 = 254.
            stream.Write(Encoding.ASCII.GetBytes("xx!5" + UVHelp.Create(50, 0, 9, "280254") + status.Substring(0, 10)));
            Assert.True(SpinWait.SpinUntil(() => changed.ContainsKey("UV波长1"), 10000));
            stream.Write(Encoding.ASCII.GetBytes(status.Substring(10) + UVHelp.Create(50, 0, 90, "0005DC")));
            // The four names are the lamp state, the current wavelength and two wavelengths. The
            // absorbance 0x0005DC = 1500 is checked as 1.5 through GetData and is not among them
            // at that moment.
            Assert.True(SpinWait.SpinUntil(() => changed.Count == 4 && uv.GetData("UV吸光度1").Value == 1.5, 10000));
            Assert.Equal(1, changed["UV灯状态"]);
            Assert.Equal(254, changed["UV当前波长"]);
            Assert.Equal(280, changed["UV波长2"]);
            Assert.Equal(254, changed["UV波长1"]);
            Assert.Equal(DataState.Normal, uv.GetData("UV吸光度1").State);

            uv.SetMtdValue(Method("液相检测器", ("采集波长1", true), ("波长1", 254), ("采集波长2", true), ("波长2", 280)));
            uv.SetMtdValue(Method("记录数据", ("开关状态", true)));
            // Both channels on, at 254 and 280, give a PFC 10 frame for AI 0 whose value puts
            // channel 2 first, "280254", as the 09 reply does.
            Assert.Equal("!50010280254", ReadUntil(stream, "10").Substring(0, 12));
            // Each wavelength keeps its three places, so channel 1 off reads as 0 and not as a shifted 280.
            uv.SetMtdValue(Method("液相检测器", ("采集波长1", false), ("波长1", 254), ("采集波长2", true), ("波长2", 280)));
            uv.SetMtdValue(Method("记录数据", ("开关状态", true)));
            Assert.Equal("!50010280  0", ReadUntil(stream, "10").Substring(0, 12));

            uv.SetMtdValue(Method("液相检测器", ("采集波长1", true), ("波长1", 150), ("采集波长2", false), ("波长2", 280)));
            uv.SetMtdValue(Method("记录数据", ("开关状态", true)));
            uv.SetLampState(true);
            // Channel 1 at 150 lies under the 190 minimum the method item reports. The test
            // requires that no PFC 10 frame comes before the lamp-on PFC 14 frame.
            ReadUntil(stream, "14", "10");

            detector.Close();
            listener.Stop();
            // The handler raises 3 before it clears 2, so both are awaited together.
            Assert.True(SpinWait.SpinUntil(() => uv.GetState() == ModuleState.DisConnected && Raised(3) && !Raised(2), 10000));
        }
    }
}
