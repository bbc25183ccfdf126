/*
 * Drives a UV absorbance detector through a UV device object and exposes it as a module, with one
 * signal source for each configured channel. Init builds the state table, the method parameter
 * definitions and the channel sources, and must succeed before Run. Run starts the device loop and
 * a dispatcher that drains the device's command queue. The dispatcher sends absorbance samples to
 * the matching SignalSource and the state table, and turns lamp-status and wavelength replies into
 * DataChanged notifications. Method values go the other way and become wavelength and lamp
 * commands on the device's send queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using PelteTor.DataDef;
using PelteTor.Logger;
using PelteTor.Common;
using PelteTor.Modules.PRISARIXModule;
using static PelteTor.Modules.PRISARIXModule.PluginBind;
using static PelteTor.DataDef.ModuleDef;
using static PelteTor.DataDef.MtdValue;
using static PelteTor.Modules.PRISARIX;
using System.Collections.Concurrent;

namespace PelteTor.Modules
{
    public class PRISARIX : IModule, ISignalSources
    {
        public ISysCtrl SysCtrl { get; set; }
        public IModule Parent { get; set; }
        public string SN { get; set; }
        public List<ISignalSource> Signals { get; set; } = new List<ISignalSource>();
        public event DataChangedFunc DataChanged;
        public event ModuleStateFunc StateChanged;
        /// <summary>
        /// Holds the same sources as Signals, but with the concrete type, so UpData can read each
        /// source's SignalProcessorCfg and baseline.
        /// </summary>
        List<SignalSource> signalSources = new List<SignalSource>();

        public List<IModule> GetChildren()
        {
            return null;
        }

        /// <summary>
        /// Looks the key up in StateValue, which Init creates and UpData updates, and returns null
        /// for unknown keys. The state is Normal only while the device reports connected, so values
        /// read while disconnected are marked Unknown. Units come from substrings of the key:
        /// "UV波长2" gets nm, "UV吸光度1" gets mAu and "UV灯状态" gets none.
        /// </summary>
        public DataStruct GetData(string key)
        {
            if (StateValue.TryGetValue(key, out double value))
            {
                DataStruct dataStruct = new DataStruct()
                {
                    Name = key,
                    Value = value,
                    State = GetState() == ModuleState.Connected ? DataState.Normal : DataState.Unknown
                };
                if (key.Contains("波长"))
                {
                    dataStruct.Unit = "nm";
                }
                else if (key.Contains("吸光度"))
                {
                    dataStruct.Unit = "mAu";
                }
                return dataStruct;
            }
            return null;
        }

        /// <summary>
        /// The error list is read from the device configuration that Init loads.
        /// </summary>
        public List<ErrorCfg> GetErrorCfgs()
        {
            return uV.uvcfg.ErrorList;
        }

        /// <summary>
        /// Failures while building the method items are logged and come back as null rather than an
        /// exception.
        /// </summary>
        public List<MtdItem> GetMtdItems()
        {
            try
            {
                return PluginBind.GetMtdItems();
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return null;
        }

        public string GetName()
        {
            return "PRISARIX";
        }

        public ModuleState GetState()
        {
            if (uV.IsConnected)
            {
                return ModuleState.Connected;
            }
            return ModuleState.DisConnected;
        }
        public string GetVersion()
        {
            return "V230306001";
        }
        public PluginBind PluginBind { get; set; }
        UV uV;

        /// <summary>
        /// Creates fresh state, device and method definitions on each call, then loads the system
        /// and user configuration. It returns true only when LoadCfg succeeds. For every entry in
        /// SignalSourceCfgList a SignalSource is initialised, started and added to both the private
        /// list, which UpData searches by channel, and the public Signals list. Exceptions are
        /// logged and give false.
        /// </summary>
        public bool Init(string sysCfg, string usrCfg)
        {
            try
            {
                Signals = new List<ISignalSource>();
                // These are the keys used by GetData and UpData. UpData builds the absorbance keys
                // from the channel number plus one, so these names must keep the same format.
                StateValue = new Dictionary<string, double>()
                {
                    { "UV灯状态", 0 },
                    { "UV当前波长", 0 } ,
                    { "UV波长1", 0 } ,
                    { "UV波长2", 0},
                    { "UV波长3", 0},
                    { "UV吸光度1", 0},
                    { "UV吸光度2", 0},
                    { "UV吸光度3", 0}
                };
                uV = new UV();
                PluginBind = new PluginBind();
                // Sub pairs each enable flag with its wavelength, so 采集波长1 and 波长1 share 0. The
                // channel 1 flag defaults to true with Enable set to false, and its wavelength has
                // a floor of 190 nm, while channels 2 and 3 allow 0. SetPluginMtdItems finds the
                // item by this name.
                PluginBind.PluginMtdItems.Add(new PluginBind.PluginMtdItem()
                {
                    Name = "液相检测器",
                    Params = new List<PluginParamDef>()
                    {
                        new PluginParamDef()
                        {
                            Name="采集波长1", Defvalue = true,Type="bool", Sub=0 ,Enable=false
                        },
                        new PluginParamDef()
                        {
                            Name="波长1", MinValue = 190,MaxValue=700,Defvalue = 190,Type="int",Unit="nm" ,Sub=0
                        },
                        new PluginParamDef()
                        {
                            Name="采集波长2", Defvalue = false,Type="bool",Sub=1
                        },
                        new PluginParamDef()
                        {
                            Name="波长2", MinValue = 0, MaxValue = 700,Defvalue = 0,Type="int" ,Unit="nm",Sub=1
                        },
                        new PluginParamDef()
                        {
                            Name="采集波长3", Defvalue = false,Type="bool",Sub=2
                        },
                        new PluginParamDef()
                        {
                            Name="波长3", MinValue = 0,MaxValue = 700,Defvalue = 0,Type="int",Unit="nm",Sub=2
                        },
                        new PluginParamDef()
                        {
                            Name="自动基线归零", Defvalue = true,Type="bool",Sub=3
                        }
                    }
                });
                if (uV.LoadCfg(sysCfg, usrCfg))
                {
                    uV.uvcfg.SignalSourceCfgList.ForEach(x =>
                    {
                        SignalSource signalSource = new SignalSource();
                        signalSource.Init(x);
                        signalSource.Run();
                        signalSources.Add(signalSource);
                        Signals.Add(signalSource);
                    });
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// The device loop and the dispatcher run as separate tasks that share uV.CommandQueue, so
        /// Run must follow a successful Init.
        /// </summary>
        public void Run()
        {
            Log.Info("读取液相数据");
            Task.Run(() =>
            {
                uV.Run();
            });
            Task.Run(UpData);
        }


        /// <summary>
        /// This loop never ends. Each dequeued command is handled by its function code and the loop
        /// continues at once, so a backlog is drained without delay; only an empty queue costs a 1
        /// ms pause. Exceptions are logged and the loop goes on with the next command.
        /// </summary>
        async Task UpData()
        {
            while (true)
            {
                try
                {
                    if (uV.CommandQueue.TryDequeue(out UVCommand result))
                    {
                        // Code "90" carries an absorbance sample. The source is found by comparing
                        // its ChannelID, as text, with the AI field, so a reply for a channel that
                        // has no configured source is dropped.
                        if (result.PFC == "90")
                        {
                            SignalSource signalSource = signalSources.FirstOrDefault(x =>
                            x.SignalProcessorCfg.ChannelID.ToString() == result.AI);
                            if (signalSource != null)
                            {
                                var value = UVHelp.ConvertComplementToMicroAU(result.VALUE);
                                signalSource.AddValue(value);
                                // AI "0" maps to "UV吸光度1". The stored state is the converted value
                                // minus the source's current baseline, which matches what AddValue
                                // queues for the signal.
                                string key = $"UV吸光度{Convert.ToInt32(result.AI) + 1}";
                                if (StateValue.ContainsKey(key))
                                {
                                    StateValue[key] = value - signalSource.baseline;
                                }
                            }
                        }
                        else if (result.PFC == "04")
                        {
                            // Code "04" is a status reply. The helper updates StateValue in place
                            // and says whether to report; only then are the lamp state and current
                            // wavelength sent together.
                            if (UVHelp.ConvertToUVStatus(StateValue, result.VALUE)) 
                            {
                                List<DataStruct> dataStructs = new List<DataStruct>()
                                    {
                                        GetData("UV灯状态"),
                                        GetData("UV当前波长")
                                    };
                                DataChanged(dataStructs);
                            }
                        }
                        else if (result.PFC == "09")
                        {
                            // Code "09" carries wavelengths for the channel in AI. The helper
                            // writes them into StateValue and returns the keys it changed, and
                            // each key is read back through GetData for the notification.
                            if (UVHelp.ConvertToWaveLength(StateValue, result.AI, result.VALUE, out List<string> keys))
                            {
                                List<DataStruct> dataStructs = new List<DataStruct>();

                                keys.ForEach(x =>
                                {
                                    dataStructs.Add(GetData(x));
                                });

                                DataChanged(dataStructs);
                            }

                        }
                        continue;
                    }
                    await Task.Delay(1);
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }

        }

        public bool SetDataRange(string key, double Min, double Max)
        {
            return false;
        }

        public void SetModules(List<IModule> modules)
        {
        }

        /// <summary>
        /// Holds a copy of the last 液相检测器 method value so it can be applied later, when recording
        /// is switched on.
        /// </summary>
        MtdValue mtdValue;
        /// <summary>
        /// A 液相检测器 value is cloned and stored but not sent. A 记录数据 value whose 开关状态 is true sends
        /// the stored copy. Any other name goes straight to SetPluginMtdItems, which ignores names
        /// it does not know. Every path returns false, and exceptions are logged.
        /// </summary>
        public bool SetMtdValue(MtdValue value)
        {
            try
            {
                if (value.Name == "液相检测器")
                {
                    mtdValue = mConfig.Clone(value);
                }
                else if (value.Name == "记录数据")
                {
                    var SwitchState = value.Params.FirstOrDefault(x => x.Name == "开关状态");
                    if (Convert.ToBoolean(SwitchState.Value))
                    {
                        SetPluginMtdItems(mtdValue);
                    }
                    return false;
                }
                else
                {
                    SetPluginMtdItems(value);
                }

            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Acts only when the value's name matches a PluginBind item. Channels 1 and 2 count as 0
        /// unless their enable flag is true and the wavelength parameter exists. The check below
        /// rejects the value when channel 1 is under 190 and channel 2 is 0, for example 0 and 0
        /// when both are off, but 0 and 254 passes. A rejected value stops before channel 3 and the
        /// baseline are touched.
        /// </summary>
        private bool SetPluginMtdItems(MtdValue value)
        {
            var pluginMtd = PluginBind.PluginMtdItems.FirstOrDefault(x => x.Name == value.Name);
            if (pluginMtd != null)
            {
                int waveLength1 = 0;
                var paramValue = value.Params.FirstOrDefault(x => x.Name == "采集波长1");
                if(paramValue != null &&Convert.ToBoolean(paramValue.Value)) 
                { 
                    var waveLength1TMP= value.Params.FirstOrDefault(x => x.Name == "波长1");
                    if (waveLength1TMP != null)
                    {
                        waveLength1 = Convert.ToInt32(waveLength1TMP.Value);
                    }
                }
                paramValue = value.Params.FirstOrDefault(x => x.Name == "采集波长2");
                int waveLength2 = 0;
                if (paramValue != null && Convert.ToBoolean(paramValue.Value))
                {
                    var waveLength2TMP = value.Params.FirstOrDefault(x => x.Name == "波长2");
                    if (waveLength2TMP != null)
                    {
                        waveLength2 = Convert.ToInt32(waveLength2TMP.Value);
                    }
                }
                if (waveLength1 < 190 && waveLength2 == 0)//波长设置失败
                {
                    Log.Warn("波长设置失败!");
                    return false;
                }
                // Wavelength 2 is placed before wavelength 1 in one payload, each right-aligned in
                // three characters as for channel 3; for 254 and 0 the data is "  0254".
                var data = $"{waveLength2,3}{waveLength1,3}";
                // Channels 1 and 2 are queued together as one code 10 command, with 0 as the
                // second argument.
                uV.send.Enqueue(UVHelp.Create(uV.uvcfg.DeviceID, 0, 10, data));

                // Channel 3 is sent only when enabled, as its own code 10 command with 1 as the
                // second argument. Its payload is a fixed "  0" followed by the wavelength
                // right-aligned in three characters, so 90 gives "  0 90".
                paramValue = value.Params.FirstOrDefault(x => x.Name == "采集波长3");
                if (paramValue != null && Convert.ToBoolean(paramValue.Value))
                {
                    var waveLength3 = value.Params.FirstOrDefault(x => x.Name == "波长3");
                    if (waveLength3 != null)
                    {
                        int waveLength3Value = Convert.ToInt32(waveLength3.Value);
                        uV.send.Enqueue(UVHelp.Create(uV.uvcfg.DeviceID, 1, 10,"  0"+waveLength3Value.ToString().PadLeft(3,' ')));
                    }
                }
                // When present, the auto-zero switch is applied to every signal source. On takes
                // each source's latest raw reading as its baseline, and off clears it.
                paramValue = value.Params.FirstOrDefault(x => x.Name == "自动基线归零");
                if (paramValue != null)
                {
                    bool SwitchState = AConvert.ToBoolean(paramValue.Value);
                    SetSignalSourceBaseLine(SwitchState);
                }               
                return true;
            }
            return false;
        }

        /// <summary>
        /// 设置灯状态
        /// </summary>
        /// <param name="value">开关状态</param>
        public void SetLampState(bool value)
        {
            // Commands 14 and 15, for on and off, are only queued here, with an empty payload.
            if (value)
            {
                uV.send.Enqueue(UVHelp.Create(uV.uvcfg.DeviceID, 0, 14, ""));
            }
            else
            {
                uV.send.Enqueue(UVHelp.Create(uV.uvcfg.DeviceID, 0, 15, ""));
            }
        }

        /// <summary>
        /// Created by Init and written by UpData and the UVHelp converters; GetData reads it.
        /// </summary>
        public Dictionary<string, double> StateValue;
        public void SetSignalSourceBaseLine(bool value)
        {
            this.signalSources.ForEach(s =>
            {
                s.SetBaseLine(value);
            });
        }

        /// <summary>
        /// This is the fixed view list that GetDeviceView returns. GetDeviceViewCfg instead reads
        /// an XML file under the root path on every call.
        /// </summary>
        ViewState _deviceView = new ViewState
        {
            ViewList = new List<ViewItem> 
            {
            new ViewItem{name="UV",mString="/Plugins/PluginPRISARIX/uv.vsdu.json"}
            }
        };
        public ViewState GetDeviceViewCfg()
        {
            return mConfig.XmlRead<ViewState>(mConfig.GetRootPath() + "/Plugins/PluginPRISARIX/ViewSysStruct.xml", true);
        }

        public ViewState GetDeviceView()
        {
            return _deviceView;
        }

        public ViewState GetMtdView()
        {
            return PluginBind.GetMtdView();
        }

        public List<string> GetDataGroups()
        {
            return new List<string> { "UV" };
        }

        public void SetRunState(RUNState state)
        {

        }
    }

    /// <summary>
    /// Buffers one detector channel's samples and passes them in batches to SignalReceived
    /// subscribers. AddValue is called from the module's dispatcher, and RefreshSignal drains the
    /// queue on its own task. The ConcurrentQueue is the hand-off between them, while dataList and
    /// beginTime are changed only by the refresh loop.
    /// </summary>
    public class SignalSource : ISignalSource
    {
        public string SignalName { get { return this.SignalProcessorCfg.SignalName; } }
        public long IntervalTime { get { return this.SignalProcessorCfg.IntervalTime; } }
        public long BeginTime { get { return beginTime; } }

        public List<double> Datas
        {
            get { return dataList; }
        }

        public event SignalDataFunc SignalReceived;
        public SignalCfg GetSignalCfg()
        {
            return this.SignalProcessorCfg.SignalCfg;
        }

        /// <summary>
        /// Latest raw reading before the baseline is subtracted; SetBaseLine copies it when
        /// auto-zero is switched on.
        /// </summary>
        private double SignalValue { get; set; }
        ConcurrentQueue<double> concurrentQueue = new ConcurrentQueue<double>();
        public SignalProcessorCfg SignalProcessorCfg { get; set; }

        List<double> dataList = new List<double>();
        long beginTime { get; set; }
        /// <summary>
        /// Subtracted from every sample queued after it is set and from the module's absorbance
        /// state. Samples queued earlier keep the offset they had when queued.
        /// </summary>
        public double baseline;

        /// <summary>
        /// Switching off resets the baseline to 0. Switching on takes the last raw value, but only
        /// once the refresh loop has moved at least one sample into Datas; before that the baseline
        /// keeps its previous value.
        /// </summary>
        public void SetBaseLine(bool value)
        {
            if (value == false)
            {
                this.baseline = 0;
            }
            else
            {
                if (Datas.Count > 0)
                {
                    this.baseline = SignalValue;
                }
            }
        }

        /// <summary>
        /// When more than 1000 items are waiting, the oldest is dropped before the new one is
        /// added. The queue therefore holds at most 1001 samples, and a slow consumer loses the
        /// oldest data.
        /// </summary>
        public void AddValue(double value)
        {
            SignalValue = value;
            if (concurrentQueue.Count > 1000)
            {
                concurrentQueue.TryDequeue(out double _);
            }
            concurrentQueue.Enqueue(value - this.baseline);//减去基线
        }

        /// <summary>
        /// Each dequeued sample moves beginTime forward by one interval and is added to dataList.
        /// After count samples, with a subscriber attached, the list is cut to its newest count
        /// items and the event fires. An empty queue makes the loop sleep for RefreshInterval
        /// seconds, so samples are drained in bursts. Without a subscriber, the counter and the
        /// list keep growing until one is attached.
        /// </summary>
        async Task RefreshSignal()
        {
            TimeSpan dt = TimeSpan.FromSeconds(SignalProcessorCfg.RefreshInterval);
            // Number of samples per emitted batch, assuming IntervalTime is in milliseconds; the
            // default 50 gives 20 samples. An IntervalTime above 1000 makes count 0, so every sample
            // is sent as an empty batch; an IntervalTime of 0 throws DivideByZeroException before
            // the loop starts.
            int count = (int)(1000 / SignalProcessorCfg.IntervalTime);
            int i = 0;
            while (true)
            {
                try
                {
                    if (concurrentQueue.TryDequeue(out double value))
                    {
                        beginTime += SignalProcessorCfg.IntervalTime;
                        dataList.Add(value);
                        if (++i >= count && SignalReceived != null)
                        {
                            i = 0;
                            // With count 20, the 20 samples kept from the last batch plus 20 new
                            // ones make 40, and the first 20 are removed, so subscribers see only
                            // the newest 20.
                            dataList.RemoveRange(0, dataList.Count - count);
                            SignalReceived(this);
                        }
                        continue;
                    }
                    await Task.Delay(dt);
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }
        }

        public event DataChangedFunc DataChanged;
        public event ModuleStateFunc StateChanged;
        public ISysCtrl SysCtrl { get; set; }
        public IModule Parent { get; set; }
        public string SN { get; set; }

        public List<IModule> GetChildren()
        {
            return null;
        }
        public DataStruct GetData(string key)
        {
            return null;
        }

        public List<ErrorCfg> GetErrorCfgs()
        {
            return new List<ErrorCfg> { };
        }

        public List<MtdItem> GetMtdItems()
        {
            return new List<MtdItem> { };
        }

        public string GetName()
        {
            return this.SignalProcessorCfg.ModuleName;
        }

        /// <summary>
        /// Always Connected, whatever device state the parent module reports.
        /// </summary>
        public ModuleState GetState()
        {
            return ModuleState.Connected;
        }

        public string GetVersion()
        {
            return "V20240105";
        }

        /// <summary>
        /// Only stores the configuration. It must come before Run, because RefreshSignal reads
        /// IntervalTime and RefreshInterval when it starts, and GetName and SignalName read it too.
        /// </summary>
        public bool Init(SignalProcessorCfg signalProcessorCfg)
        {
            try
            {
                this.SignalProcessorCfg = signalProcessorCfg;
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }

        public void Run()
        {
            Task.Run(RefreshSignal);
        }

        public bool SetDataRange(string key, double Min, double Max)
        {
            return false;
        }

        public void SetModules(List<IModule> modules)
        {
        }

        public bool SetMtdValue(MtdValue value)
        {
            return false;
        }

        public void SetRunState(RUNState state)
        {
        }
    }

    /// <summary>
    /// Holds per-channel settings from the device configuration. ChannelID is matched as text
    /// against the AI field of absorbance replies. IntervalTime is both the step added to BeginTime
    /// for each sample and the divisor of 1000 that gives the batch size. RefreshInterval is the
    /// idle sleep in seconds.
    /// </summary>
    public class SignalProcessorCfg
    {
        /// <summary>
        /// With these defaults the loop sleeps 1 second when idle and uses a 50 interval, giving
        /// batches of 20 samples.
        /// </summary>
        public SignalProcessorCfg()
        {
            this.RefreshInterval = 1;
            this.ModuleName = "模块名称";
            this.SignalName = "信号名称";
            this.IntervalTime = 50;
        }

        public string ModuleName { get; set; }

        public string SignalName { get; set; }
        public long IntervalTime { get; set; }
        public double RefreshInterval { get; set; }

        public SignalCfg SignalCfg { get; set; }
        public int ChannelID{ get; set; }
    }
}
