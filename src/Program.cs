/*
 * Reads appSettings.json from the current working directory into an AppConfig and fetches the
 * machine list through ChatterAPI.getMachineConfigs. It builds a FanucMachine for each config and
 * starts one thread per machine running DoWork, whose loop never returns.
 */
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

            string settingsPath = Path.Combine( Directory.GetCurrentDirectory(), "appSettings.json");
            Console.WriteLine(settingsPath);
            string json = File.ReadAllText(settingsPath);
            AppConfig appCfg = JsonConvert.DeserializeObject<AppConfig>(json);

            Console.WriteLine(string.IsNullOrEmpty(appCfg.key) ? "No key set" : "Key: ****");
            Console.WriteLine(appCfg.boxID);
            Console.WriteLine(appCfg.handshakeEndpoint);
            Console.WriteLine(appCfg.endpoint);

            List<MachineConfig> machineConfigs = ChatterAPI.getMachineConfigs(appCfg);
            List<Machine> machines = new List<Machine>();


            machineConfigs.ForEach(cfg => {
                machines.Add(new FanucMachine(cfg, appCfg));
            });
            machines.ForEach(machine => {
                Thread machineThread = new Thread(new ThreadStart(machine.DoWork)); 
                machineThread.Start();
            });

            Console.WriteLine("\n\nLoading Complete\n\n");
            // Sleep(-1) blocks the main thread indefinitely; the machine threads are foreground
            // threads, so they would keep the process alive either way.
            Thread.Sleep(-1);
        }
    }
}
