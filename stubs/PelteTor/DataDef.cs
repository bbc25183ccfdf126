// Stands in for the host program's data definitions: only the types and members the module uses.
namespace PelteTor.DataDef
{
    public interface ISysCtrl
    {
    }

    public delegate void DataChangedFunc(List<DataStruct> datas);
    public delegate void SignalDataFunc(ISignalSource signal);
    public delegate void ModuleStateFunc(IModule module, ModuleDef.ModuleState state);

    public interface IModule
    {
        event DataChangedFunc DataChanged;
        event ModuleStateFunc StateChanged;
        ISysCtrl SysCtrl { get; set; }
        IModule Parent { get; set; }
        string SN { get; set; }
        List<IModule> GetChildren();
        DataStruct GetData(string key);
        List<ErrorCfg> GetErrorCfgs();
        List<MtdItem> GetMtdItems();
        string GetName();
        ModuleDef.ModuleState GetState();
        string GetVersion();
        void Run();
        bool SetDataRange(string key, double Min, double Max);
        void SetModules(List<IModule> modules);
        bool SetMtdValue(MtdValue value);
        void SetRunState(ModuleDef.RUNState state);
    }

    public interface ISignalSources
    {
        List<ISignalSource> Signals { get; set; }
    }

    public interface ISignalSource : IModule
    {
        string SignalName { get; }
        long IntervalTime { get; }
        long BeginTime { get; }
        List<double> Datas { get; }
        event SignalDataFunc SignalReceived;
        SignalCfg GetSignalCfg();
    }

    public static class ModuleDef
    {
        public enum ModuleState
        {
            Connected,
            DisConnected
        }

        public enum DataState
        {
            Normal,
            Unknown
        }

        public enum RUNState
        {
        }
    }

    public class DataStruct
    {
        public string Name { get; set; }
        public double Value { get; set; }
        public string Unit { get; set; }
        public ModuleDef.DataState State { get; set; }
    }

    public class ErrorCfg
    {
        public int ModuleId { get; set; }
        public int ErrorId { get; set; }
        public string Message { get; set; }
    }

    public class ErrorHandler
    {
        public class RaisedError
        {
            public ErrorCfg Cfg { get; set; }
        }

        static readonly ErrorHandler instance = new ErrorHandler();
        readonly List<RaisedError> raised = new List<RaisedError>();

        public static ErrorHandler GetInstance()
        {
            return instance;
        }

        public List<RaisedError> Status
        {
            get
            {
                lock (raised)
                {
                    return raised.ToList();
                }
            }
        }

        public void UpdateError(int moduleId, int errorId, bool raise = true)
        {
            lock (raised)
            {
                raised.RemoveAll(x => x.Cfg.ModuleId == moduleId && x.Cfg.ErrorId == errorId);
                if (raise)
                {
                    raised.Add(new RaisedError() { Cfg = new ErrorCfg() { ModuleId = moduleId, ErrorId = errorId } });
                }
            }
        }
    }

    public class MtdItem
    {
        public class ParamDef
        {
            public string Name { get; set; }
            public string Type { get; set; }
            public string Unit { get; set; }
            public double MinValue { get; set; }
            public double MaxValue { get; set; }
            public object Defvalue { get; set; }
        }

        public string Name { get; set; }
        public List<ParamDef> Params { get; set; } = new List<ParamDef>();
    }

    public class MtdValue
    {
        public class ParamValue
        {
            public string Name { get; set; }
            public object Value { get; set; }
        }

        public string Name { get; set; }
        public List<ParamValue> Params { get; set; } = new List<ParamValue>();
    }

    public class ViewState
    {
        public List<ViewItem> ViewList { get; set; } = new List<ViewItem>();
        public List<ViewItem> BindList { get; set; } = new List<ViewItem>();
    }

    public class ViewItem
    {
        public string name;
        public string mString;
        public string subname;
        public string ctrlname;
        public string element;
    }

    public class SignalCfg
    {
    }

    public class ClientCmd
    {
    }
}
