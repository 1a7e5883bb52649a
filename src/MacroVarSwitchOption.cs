/*
 * One choice within a MacroVarSwitchConfig: LoopStep reads the macro variable at macroVarLocation
 * and, when it equals 1, copies switchVal into the switch's value.
 */
using System.Diagnostics;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;

namespace CHATTER_FANUC
{
    /**
     * Structure For Macro Variable Switch Option
     */
    public class MacroVarSwitchOption
    {
        public int macroVarLocation { get; set; }
        public string switchVal { get; set; }
        public string value { get; set; }

        public MacroVarSwitchOption(int location, string val)
        {
            this.macroVarLocation = location;
            this.switchVal = val;
        }
    }
}
