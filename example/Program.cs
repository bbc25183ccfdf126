// The example host: loads the UV detector module, shows what it reports and drives it from standard input.
// Start: dotnet run --project example [SysCfg.xml]
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;
using static PelteTor.DataDef.MtdValue;

namespace PelteTor.Example
{
    public class Program
    {
        const string Help = "commands: lamp on|off; set ITEM NAME=VALUE ...; zero on|off; get KEY; state";

        public static void Main(string[] args)
        {
            // The configuration comes from the first command-line argument when one is given,
            // otherwise from SysCfg.xml in the plugin folder under mConfig.GetRootPath().
            // File.ReadAllText throws if the file is missing, before the module is touched.
            string cfgPath = args.Length > 0 ? args[0] : mConfig.GetRootPath() + "/Plugins/PluginPRISARIX/SysCfg.xml";
            PRISARIX uv = new PRISARIX();
            // Init receives the XML text itself, not its path, and its second argument is null
            // here.
            bool loaded = uv.Init(File.ReadAllText(cfgPath), null);
            Console.WriteLine($"Init: {loaded}");
            if (!loaded)
            {
                // A failed Init ends the process with exit code 1, so nothing below runs on a
                // module that did not load.
                Environment.Exit(1);
            }
            Console.WriteLine($"Name: {uv.GetName()}, version: {uv.GetVersion()}");
            uv.GetErrorCfgs().ForEach(x => Console.WriteLine($"Error: {x.ModuleId}/{x.ErrorId} {x.Message}"));
            uv.GetMtdItems().ForEach(x =>
            {
                Console.WriteLine($"Method item: {x.Name}");
                x.Params.ForEach(p => Console.WriteLine($"  {p.Name}: {p.Type} {p.Unit} [{p.MinValue}, {p.MaxValue}] default {p.Defvalue}"));
            });
            uv.GetMtdView().BindList.ForEach(x => Console.WriteLine($"Method binding: {x.name}/{x.subname} -> {x.ctrlname}.{x.element}"));
            uv.GetDeviceView().ViewList.ForEach(x => Console.WriteLine($"Device view: {x.name} {x.mString}"));
            uv.GetDeviceViewCfg().ViewList.ForEach(x => Console.WriteLine($"Device view cfg: {x.name} {x.mString}"));
            Console.WriteLine($"Data groups: {string.Join(", ", uv.GetDataGroups())}");

            // Both handlers are attached before Run. Each signal gets its own handler, which
            // prints the batch's begin time, sample count and last sample.
            uv.DataChanged += datas => datas.ForEach(x => Console.WriteLine($"Data: {x.Name} = {x.Value} {x.Unit} ({x.State})"));
            uv.Signals.ForEach(s => s.SignalReceived += x =>
                Console.WriteLine($"Signal: {x.SignalName} BeginTime {x.BeginTime}, {x.Datas.Count} samples, last {x.Datas.Last()}"));
            uv.Run();

            Console.WriteLine(Help);
            string line;
            // The loop ends when standard input reaches its end, where ReadLine returns null.
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Extra spaces are dropped before matching, so "  lamp   on " gives the words lamp
                // and on and the command "lamp on". With fewer than two words the raw line is
                // kept, and only "state" can match it.
                string command = words.Length > 1 ? words[0] + " " + words[1] : line;
                if (words.Length == 2 && (command == "lamp on" || command == "lamp off"))
                {
                    uv.SetLampState(words[1] == "on");
                }
                else if (words.Length == 2 && (command == "zero on" || command == "zero off"))
                {
                    uv.SetSignalSourceBaseLine(words[1] == "on");
                }
                else if (words.Length > 1 && words[0] == "set")
                {
                    // For "set 液相检测器 波长1=254 采集波长1=true" this builds a value named 液相检测器 with two
                    // parameters whose values stay the strings "254" and "true". Split with a
                    // limit of 2 keeps any later '=' in the value, and a word with no '=' gets an
                    // empty value.
                    MtdValue value = new MtdValue() { Name = words[1] };
                    foreach (string word in words.Skip(2))
                    {
                        string[] pair = word.Split('=', 2);
                        value.Params.Add(new ParamValue() { Name = pair[0], Value = pair.Length > 1 ? pair[1] : "" });
                    }
                    uv.SetMtdValue(value);
                }
                else if (words.Length == 2 && words[0] == "get")
                {
                    DataStruct data = uv.GetData(words[1]);
                    // GetData gives null for a key the module does not know, which prints the
                    // no-data line.
                    Console.WriteLine(data == null ? $"no data for {words[1]}" : $"{data.Name} = {data.Value} {data.Unit} ({data.State})");
                }
                else if (line.Trim() == "state")
                {
                    Console.WriteLine($"State: {uv.GetState()}");
                    // Status holds every error raised in the process-wide handler, not only this
                    // module's. The message is looked up in this module's error list by module and
                    // error id; when none matches, ?. yields null, which concatenates as an empty
                    // string.
                    ErrorHandler.GetInstance().Status.ForEach(x => Console.WriteLine($"Raised: {x.Cfg.ModuleId}/{x.Cfg.ErrorId} "
                        + uv.GetErrorCfgs().FirstOrDefault(e => e.ModuleId == x.Cfg.ModuleId && e.ErrorId == x.Cfg.ErrorId)?.Message));
                }
                else
                {
                    // Anything else, including an empty line or a known word with the wrong number
                    // of arguments, reprints the help.
                    Console.WriteLine(Help);
                }
            }
        }
    }
}
