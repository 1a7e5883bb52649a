/*
 * Holds one node value for the central service; sendData serializes lists of these with
 * Newtonsoft, so the three property names become the JSON keys.
 */
namespace CHATTER_FANUC
{
    /**
     * One value for the central service, sent as {"nodeID":1,"fkDataType":6,"value":"True"}
     */
    public class Transaction
    {
        public int nodeID { get; set; }
        public int fkDataType { get; set; }
        public string value { get; set; }

        public Transaction(int nodeID, int fkDataType, string value)
        {
            this.nodeID = nodeID;
            this.fkDataType = fkDataType;
            this.value = value;
        }
    }
}
