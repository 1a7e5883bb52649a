/*
 * Pairs a macro variable number with the data type ID its readings are sent under; value caches
 * the last reading and starts at -1.
 */
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;

namespace CHATTER_FANUC
{
    /**
     * Structure For Macro Variable Configuration
     */
    public class MacroVarConfig
    {
        public int fkDataType { get; set; }
        public int macroVarLocation { get; set; }
        public double value { get; set; }

        public MacroVarConfig(int dataType, int location)
        {
            this.fkDataType = dataType;
            this.macroVarLocation = location;
            this.value = -1;
        }
    }
}
