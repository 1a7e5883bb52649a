/*
 * Maps several macro variables to one reported string: LoopStep sets value to the switchVal of
 * each option whose variable reads 1, and sends it under fkDataType.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;

namespace CHATTER_FANUC
{
    /**
     * Structure For Macro Variable Switch Configuration
     */
    public class MacroVarSwitchConfig
    {
        public int fkDataType { get; set; }
        public List<MacroVarSwitchOption> switchVals { get; set; }
        public string value { get; set; }

        public MacroVarSwitchConfig(int dataType, List<MacroVarSwitchOption> options)
        {
            this.fkDataType = dataType;
            this.switchVals = options;
        }
    }
}
