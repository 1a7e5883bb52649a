/*
 * Sets up one environment shared by every ConnectorTests test. The constructor writes boxes.json,
 * points FOCAS_CNC at cnc.json in a temp folder, picks a free port, starts CentralService.dll
 * there and waits for its Listening line. Each line the service prints is routed to a queue per
 * node, so tests read their batches in order through next while changing CNC state through setCnc.
 * Dispose kills the service and deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace CHATTER_FANUC.Tests
{
    /**
     * The central service stand-in on a free port, serving the tests' boxes, and the CNC state
     * file that FOCAS_CNC points at. What the service prints is kept in one queue per node.
     */
    public class ServiceFixture : IDisposable
    {
        public const string key = "test-key";
        /// <summary>
        /// The folder holds boxes.json, cnc.json and the program's working folder.
        /// </summary>
        public readonly string folder = Directory.CreateTempSubdirectory("chatter-").FullName;
        public readonly string prefix;
        private readonly string stateFile;
        /// <summary>
        /// The whole CNC state is kept in memory, so every setCnc rewrites the file in full; it
        /// also serves as the lock.
        /// </summary>
        private readonly JObject state = new JObject();
        private readonly Process service;
        /// <summary>
        /// Queues are made on first use by either side, so a test can start waiting before any line
        /// arrives.
        /// </summary>
        private readonly ConcurrentDictionary<string, BlockingCollection<string>> received = new ConcurrentDictionary<string, BlockingCollection<string>>();

        public ServiceFixture()
        {
            // Every machine reports macro 500 as type 100 and switches between macros 600 and 601
            // into type 101.
            JObject machines(params (int nodeID, string ip)[] nodes) => new JObject {
                ["key"] = key,
                ["machines"] = new JArray(nodes.Select(n => JObject.Parse(
                    "{ 'nodeID': " + n.nodeID + ", 'ip': '" + n.ip + "', 'frequency': 1,"
                    + " 'macroVars': [ { 'fkDataType': 100, 'macroVarLocation': 500 } ],"
                    + " 'macroVarSwitches': [ { 'fkDataType': 101, 'switchVals': ["
                    + " { 'macroVarLocation': 600, 'switchVal': 'Roughing' }, { 'macroVarLocation': 601, 'switchVal': 'Finishing' } ] } ] }")))
            };
            // box-start serves the whole-program test; box-test gives each polling test its own
            // node and IP.
            JObject boxes = new JObject {
                ["box-start"] = machines((1, "127.0.0.1"), (2, "")),
                ["box-test"] = machines((11, "127.0.0.11"), (12, "127.0.0.12"), (13, "127.0.0.13"))
            };
            File.WriteAllText(Path.Combine(folder, "boxes.json"), boxes.ToString());

            stateFile = Path.Combine(folder, "cnc.json");
            // Processes started later inherit this variable, so in-process machines and the
            // program read the same file.
            Environment.SetEnvironmentVariable("FOCAS_CNC", stateFile);

            // Port 0 lets the system choose a free port, which is released again so the service
            // can bind it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            prefix = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();

            // The service runs in the folder so it finds boxes.json, and takes the prefix as its
            // argument.
            service = start("CentralService.dll", folder, prefix);
            service.OutputDataReceived += (sender, e) => {
                // A line like "node 11: 21=1500" queues "21=1500" under 11; every other line goes
                // under service.
                Match line = Regex.Match(e.Data ?? "", "^node (\\d+): (.*)$");
                lines(line.Success ? line.Groups[1].Value : "service").Add(line.Success ? line.Groups[2].Value : e.Data);
            };
            service.BeginOutputReadLine();
            if (!lines("service").TryTake(out string listening, 20000) || !listening.StartsWith("Listening"))
                throw new Exception("The central service stand-in did not start: " + listening);
        }

        /** Starts a program built beside the tests, with its output redirected. */
        public static Process start(string program, string workingDirectory, params string[] args)
        {
            // The dll is run by dotnet from the tests' output directory.
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = workingDirectory, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program));
            args.ToList().ForEach(info.ArgumentList.Add);
            return Process.Start(info);
        }

        public AppConfig appConfig(string boxID)
        {
            // Every box carries the same key, so posts pass the service's key check.
            return new AppConfig { key = key, boxID = boxID, handshakeEndpoint = prefix + "handshake", endpoint = prefix + "data" };
        }

        private BlockingCollection<string> lines(string node)
        {
            return received.GetOrAdd(node, n => new BlockingCollection<string>());
        }

        /** The next batch the service printed for the node, or null when none came in time. */
        public string next(int nodeID, int milliseconds = 10000)
        {
            // TryTake removes the line, so each batch is seen once; a timeout gives null.
            return lines(nodeID.ToString()).TryTake(out string line, milliseconds) ? line : null;
        }

        /** Puts the CNC at ip into the state file (null takes it out), replacing the file whole. */
        public void setCnc(string ip, JObject cnc)
        {
            lock (state)
            {
                if (cnc == null)
                    state.Remove(ip);
                else
                    state[ip] = cnc;
                // Writing a new file and moving it over the old one means a FOCAS call never reads
                // a file still being written.
                File.WriteAllText(stateFile + ".new", state.ToString());
                File.Move(stateFile + ".new", stateFile, true);
            }
        }

        public void Dispose()
        {
            service.Kill(true);
            Directory.Delete(folder, true);
        }
    }
}
