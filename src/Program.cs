using System;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;

namespace CHATTER_FANUC
{
    class Program
    {
        static void Main()
        {
            Console.WriteLine("Starting Chatter Connector....");

            // Reads appSettings.json from the working directory, not the executable's directory.
            string myFileToRead = Path.Combine( Directory.GetCurrentDirectory(), "appSettings.json");
            Console.WriteLine(myFileToRead);
            string json = File.ReadAllText(myFileToRead);
            AppConfig cfgNew = JsonConvert.DeserializeObject<AppConfig>(json);

            // Only prints whether the key is set, so the key itself never appears in console
            // output.
            Console.WriteLine(string.IsNullOrEmpty(cfgNew.key) ? "No key set" : "Key: ****");
            Console.WriteLine(cfgNew.boxID);
            Console.WriteLine(cfgNew.handshakeEndpoint);
            Console.WriteLine(cfgNew.endpoint);

            // Each machine config comes from the central service; every entry becomes a
            // FanucMachine that polls on its own thread.
            List<MachineConfig> machineConfigs = ChatterAPI.getMachineConfigs(cfgNew);
            List<Machine> machines = new List<Machine>();


            machineConfigs.ForEach(cfg => {
                machines.Add(new FanucMachine(cfg, cfgNew));
            });
            machines.ForEach(machine => {
                Thread myNewOne = new Thread(new ThreadStart(machine.DoWork)); 
                myNewOne.Start();
            });

            Console.WriteLine("\n\nLoading Complete\n\n");
            // Keeps the main thread alive indefinitely, since the polling threads run forever.
            Thread.Sleep(-1);
        }
    }
}
