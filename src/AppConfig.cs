/*
 * Holds the settings Program reads from appSettings.json: a key sent as a request header, a box ID
 * and two endpoint strings.
 */
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;

namespace CHATTER_FANUC
{
    /**
     * Configuration structure for the chatter machine connector
     */
     public class AppConfig
     {
        public string key { get; set; }
        public string boxID { get; set; }
        public string handshakeEndpoint { get; set; }
        public string endpoint { get; set; }
     }
}
