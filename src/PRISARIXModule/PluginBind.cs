/*
 * Holds plugin method items whose parameters carry visibility, enable and control-name data, and
 * turns them into two forms for the host. One is plain MtdItem objects holding only the visible
 * parameters; the other is a ViewState binding list that maps each visible parameter to a control
 * property. Both methods walk PluginMtdItems and skip parameters whose Visible flag is false.
 */
using PelteTor.DataDef;

namespace PelteTor.Modules.PRISARIXModule
{
    public class PluginBind
    {
        public PluginBind()
        {
            PluginMtdItems = new List<PluginMtdItem>();
        }
        public List<PluginMtdItem> PluginMtdItems { get; set; }

        public List<MtdItem> GetMtdItems()
        {
            // The visible parameters are written into the base-class Params of each item in place,
            // since the derived Params hides it with new. The returned MtdItems are therefore the
            // same objects, and each call overwrites their base list again.
            return PluginMtdItems.Select(x => { ((MtdItem)x).Params = x.Params.Where(e => e.Visible).Cast<MtdItem.ParamDef>().ToList(); return (MtdItem)x; }).ToList();
        }
        private string GetCtrlName(PluginParamDef pluginParamDef)
        {
            return "PRISARIX_" + pluginParamDef.Name;
        }

        public ViewState GetMtdView()
        {
            ViewState viewState = new ViewState();
            foreach (var item in PluginMtdItems)
            {
                item.Params.ForEach(x =>
                {
                    if (x.Visible)
                    {
                        // Parameters typed "bool" bind to the control's Checked property; every
                        // other type binds to Text.
                        if (x.Type == "bool")
                        {
                            viewState.BindList.Add(new ViewItem() { name = item.Name, subname = x.Name, ctrlname = x.CtrlName, element = "Checked" });
                        }
                        else
                        {
                            viewState.BindList.Add(new ViewItem() { name = item.Name, subname = x.Name, ctrlname = x.CtrlName, element = "Text" });
                        }
                    }
                });
            }
            return viewState;
        }
        public class PluginMtdItem : MtdItem
        {
            private List<PluginParamDef> pluginParams;

            public PluginMtdItem()
            {
                pluginParams = new List<PluginParamDef>();
            }

            public new List<PluginParamDef> Params { get => pluginParams; set => pluginParams = value; }
        }

        public class PluginParamDef : MtdItem.ParamDef
        {

            public PluginParamDef()
            {
                // New parameters start with Sub -1, visible and enabled, so both GetMtdView and
                // GetMtdItems include them unless Visible is cleared.
                Sub = -1;
                Visible = true;
                Enable = true;
            }

            private string GetCtrlName(int sub, string name)
            {
                // The name comes from the hash of Sub and Name joined as text, e.g. Sub -1 and
                // Name "X" hash "-1X". String hashes in .NET Core are randomized per process, so
                // the same parameter can get a different control name in another run.
                int key = $"{sub}{name}".GetHashCode();
                return $"MIVITOAutosampler_{Math.Abs(key)}";
            }

            public string CtrlName
            {
                get => GetCtrlName(Sub, Name);
            }

            public int Sub { get; set; }
            public bool Visible { get; set; }
            public bool Enable { get; set; }

            public int AI { get; set; }
        }
    }
}
