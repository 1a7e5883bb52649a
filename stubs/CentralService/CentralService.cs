/*
 * Stand-in for the central service, which can't be had here: a small HTTP program that serves
 * the handshake from boxes.json in its working directory and prints what it receives.
 * Usage: dotnet run [prefix], the prefix being http://127.0.0.1:5080/ unless named.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace CentralService
{
    class Program
    {
        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://127.0.0.1:5080/");
            listener.Start();
            Console.WriteLine("Listening on " + listener.Prefixes.First());
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                context.Response.StatusCode = answer(context.Request, context.Response);
                context.Response.Close();
            }
        }

        /** Handles one request and gives the status to answer with. */
        static int answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            JsonObject boxes = JsonNode.Parse(File.ReadAllText("boxes.json")).AsObject();
            string path = request.Url.AbsolutePath.TrimEnd('/');
            if (request.HttpMethod == "GET" && path == "/handshake")
            {
                string boxID = request.Headers["boxID"] ?? "";
                JsonNode machines = boxes[boxID]?["machines"];
                Console.WriteLine("handshake " + boxID + ": " + (machines == null ? "unknown box" : machines.AsArray().Count + " machines"));
                if (machines == null)
                    return 404;
                byte[] body = Encoding.UTF8.GetBytes(machines.ToJsonString());
                response.ContentType = "application/json";
                response.OutputStream.Write(body, 0, body.Length);
                return 200;
            }
            if (request.HttpMethod == "POST" && path == "/data")
            {
                string nodeID = request.Headers["nodeID"];
                // The box that holds the node decides which key is right.
                JsonNode box = boxes.Select(b => b.Value).FirstOrDefault(b =>
                    b["machines"].AsArray().Any(m => m["nodeID"].ToString() == nodeID));
                if (box == null || request.Headers["key"] != (string)box["key"])
                {
                    Console.WriteLine("node " + nodeID + ": refused, wrong key");
                    return 401;
                }
                string json = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                JsonArray values = JsonNode.Parse(json).AsArray();
                Console.WriteLine("node " + nodeID + ": " + (values.Count == 0 ? "heartbeat" : string.Join(" ",
                    values.OrderBy(v => (int)v["fkDataType"]).Select(v => v["fkDataType"] + "=" + v["value"]))));
                return 200;
            }
            return 404;
        }
    }
}
