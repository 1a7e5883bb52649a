using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net.Http;
using System.Text;

namespace CHATTER_FANUC
{
    /**
     * Client for the central service: the handshake, the data batches and the heartbeat
     */
    public static class ChatterAPI
    {
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Asks the handshake endpoint for the machines of this box. An answer that is not a
        /// success throws, since the program can't go on without its machines.
        /// </summary>
        public static List<MachineConfig> getMachineConfigs(AppConfig cfg)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, cfg.handshakeEndpoint);
            request.Headers.Add("boxID", cfg.boxID);
            HttpResponseMessage response = client.Send(request);
            response.EnsureSuccessStatusCode();
            string json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return JsonConvert.DeserializeObject<List<MachineConfig>>(json);
        }

        /// <summary>
        /// Posts the batch as JSON with each header (nodeID, key) and prints the answer's status.
        /// A failed request is printed and does not throw: LoopStep is async void, and an exception
        /// there would end the whole process.
        /// </summary>
        public static async Task sendData(List<Transaction> transactions, Dictionary<string, string> headers, AppConfig cfg)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, cfg.endpoint);
            request.Content = new StringContent(JsonConvert.SerializeObject(transactions), Encoding.UTF8, "application/json");
            foreach (KeyValuePair<string, string> header in headers)
            {
                request.Headers.Add(header.Key, header.Value);
            }
            try
            {
                HttpResponseMessage response = await client.SendAsync(request);
                Console.WriteLine("Sent " + transactions.Count + " values: " + (int)response.StatusCode + " " + response.StatusCode);
            }
            catch (Exception e)
            {
                Console.WriteLine("Sending failed: " + e.Message);
            }
        }

        /// <summary>
        /// An empty batch is the heartbeat.
        /// </summary>
        public static Task sendHeartbeat(Dictionary<string, string> headers, AppConfig cfg)
        {
            return sendData(new List<Transaction>(), headers, cfg);
        }
    }
}
