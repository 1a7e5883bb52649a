/*
 * Carries one machine's settings into the Machine constructor: node ID, IP address (null or empty
 * picks the addressless connect call in FanucMachine), polling interval and the macro variables to
 * watch.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;

namespace CHATTER_FANUC
{
    /**
     * Structure For Machine Configuration
     */
    public class MachineConfig
    {
        public int nodeID { get;set;} 
        public string ip { get;set;} 
        public int frequency { get;set;}
        public List<MacroVarConfig> macroVars { get; set; }
        public List<MacroVarSwitchConfig> macroVarSwitches {get; set; }

        /**
         * Constructor For Machine Configuation
         */
        public MachineConfig(int ID, string IP, int Frequency, List<MacroVarConfig> macroVarConfigs, List<MacroVarSwitchConfig> macroVarSwitchConfigs)
        {
            nodeID = ID;
            ip = IP;
            // StartLoop passes this to Thread.Sleep, which takes milliseconds, so a Frequency of 5
            // becomes a 5000 ms pause between loops.
            frequency = Frequency * 1000;
            macroVars = macroVarConfigs;
            macroVarSwitches = macroVarSwitchConfigs;
        }
    }
}
