/*
 * Tests the PRISARIX module without a connection, starting from the SysCfg.xml copied under the
 * root path. They cover Init's signals and failure, method items and bindings with hidden
 * parameters left out, data units, the device view cfg, and SignalSource batches with a baseline.
 * ShippedCfg is also the text that DetectorLinkTests edits.
 */
using System.Collections.Concurrent;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;
using static PelteTor.DataDef.ModuleDef;
using static PelteTor.Modules.PRISARIXModule.PluginBind;

namespace PelteTor.Tests
{
    public class PRISARIXTests
    {
        public static string ShippedCfg()
        {
            return File.ReadAllText(mConfig.GetRootPath() + "/Plugins/PluginPRISARIX/SysCfg.xml");
        }

        [Fact]
        public void InitCreatesOneSignalPerChannelOrNoneForAnUnreadableCfg()
        {
            PRISARIX uv = new PRISARIX();
            Assert.True(uv.Init(ShippedCfg(), null));
            Assert.Equal(new[] { "UV吸光度1", "UV吸光度2", "UV吸光度3" }, uv.Signals.Select(x => x.SignalName));
            Assert.Equal(3, uv.GetErrorCfgs().Count);

            PRISARIX broken = new PRISARIX();
            // Unclosed XML with a non-numeric port makes Init return false and leaves Signals an
            // empty list, not null.
            Assert.False(broken.Init("<UVCfg><Port>x</Port>", null));
            Assert.Empty(broken.Signals);
        }

        [Fact]
        public void MethodItemsAndViewLeaveHiddenParamsOut()
        {
            PRISARIX uv = new PRISARIX();
            uv.Init(ShippedCfg(), null);
            // A hidden parameter added after Init must not show up, so the item and its bindings
            // both stay at seven.
            uv.PluginBind.PluginMtdItems[0].Params.Add(new PluginParamDef() { Name = "隐藏", Type = "int", Visible = false });

            MtdItem item = Assert.Single(uv.GetMtdItems());
            Assert.Equal("液相检测器", item.Name);
            Assert.Equal(7, item.Params.Count);
            Assert.DoesNotContain(item.Params, x => x.Name == "隐藏");
            Assert.Equal(190.0, item.Params.Single(x => x.Name == "波长1").MinValue);

            List<ViewItem> binds = uv.GetMtdView().BindList;
            Assert.Equal(7, binds.Count);
            Assert.Equal("Checked", binds.Single(x => x.subname == "采集波长1").element);
            Assert.Equal("Text", binds.Single(x => x.subname == "波长1").element);
        }

        [Fact]
        public void DataCarriesUnitsByKeyAndNullForAnUnknownKey()
        {
            PRISARIX uv = new PRISARIX();
            uv.Init(ShippedCfg(), null);
            Assert.Equal("nm", uv.GetData("UV当前波长").Unit);
            Assert.Equal("mAu", uv.GetData("UV吸光度2").Unit);
            // Before any reply, the lamp state has no unit and an Unknown state.
            Assert.Null(uv.GetData("UV灯状态").Unit);
            Assert.Equal(DataState.Unknown, uv.GetData("UV灯状态").State);
            Assert.Null(uv.GetData("UV温度"));
        }

        [Fact]
        public void DeviceViewCfgIsReadFromTheShippedFile()
        {
            // There is no Init here, so the device view cfg is read without the module's
            // configuration text.
            ViewItem view = Assert.Single(new PRISARIX().GetDeviceViewCfg().ViewList);
            Assert.Equal("UV", view.name);
        }

        [Fact]
        public void SignalEmitsBatchesLessItsBaseline()
        {
            SignalSource signal = new SignalSource();
            // BeginTime advances 500 per sample: 1000 after the first two samples and 2000 after
            // four.
            signal.Init(new SignalProcessorCfg() { IntervalTime = 500, RefreshInterval = 0.01 });
            var batches = new BlockingCollection<double[]>();
            signal.SignalReceived += x => batches.Add(x.Datas.ToArray());
            signal.Run();
            // Emit waits up to 5 s for one batch and expects both values in it.
            double[] Emit(double first, double second)
            {
                signal.AddValue(first);
                signal.AddValue(second);
                Assert.True(batches.TryTake(out double[] batch, 5000));
                return batch;
            }

            Assert.Equal(new double[] { 3, 5 }, Emit(3, 5));
            Assert.Equal(1000, signal.BeginTime);
            signal.SetBaseLine(true);
            // With the baseline on, 7 and 9 come out as 2 and 4, because 5, the last sample before
            // SetBaseLine(true), is taken off. Once it is turned off, raw values return.
            Assert.Equal(new double[] { 2, 4 }, Emit(7, 9));
            Assert.Equal(2000, signal.BeginTime);
            signal.SetBaseLine(false);
            Assert.Equal(new double[] { 7, 9 }, Emit(7, 9));
        }
    }
}
