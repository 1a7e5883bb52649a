/*
 * Runs the connector end to end, either as FanucMachine polling threads or as the whole
 * CHATTER_FANUC program, against the CentralService program started by ServiceFixture. Tests set
 * each CNC's state through setCnc and read, through next, what the service printed for a node:
 * fkDataType=value pairs sorted by type, or "heartbeat" for an empty batch. Each test uses its own
 * node and IP, so batches from earlier tests' threads land in other queues.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CHATTER_FANUC.Tests
{
    /**
     * The connector's jobs, run as the program joins its classes, against the central service
     * stand-in and the FOCAS stand-in's state file. The tests share both, so they run in turn.
     */
    public class ConnectorTests : IClassFixture<ServiceFixture>
    {
        /// <summary>
        /// The full first batch for cnc(1200) with the fixture's machine config: mode 1 reads as
        /// Memory, macro 500 [-12345, 3] gives 100=-12.345, and macro 600 being non-zero while 601
        /// is zero picks Roughing for 101.
        /// </summary>
        private const string firstBatch = "1=Memory 2=O1234 6=True 7=1001 - SPINDLE OVERHEAT 8=True 9=CHECK COOLANT 21=1200 100=-12.345 101=Roughing";
        private readonly ServiceFixture service;

        public ConnectorTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Builds a state-file entry in which only the spindle speed varies, so a test can change
        /// exactly one reported value.
        /// </summary>
        private static JObject cnc(int spindleSpeed)
        {
            return JObject.Parse("{ 'mode': 1, 'program': 'O1234', 'alarmNo': 1001, 'alarmMsg': 'SPINDLE OVERHEAT',"
                + " 'message': 'CHECK COOLANT', 'spindleSpeed': " + spindleSpeed + ","
                + " 'macros': { '500': [-12345, 3], '600': [1, 0], '601': [0, 0] } }");
        }

        /** Gets the node's machine at the handshake and sets it polling, as Program does. */
        private void startMachine(int nodeID)
        {
            AppConfig appConfig = service.appConfig("box-test");
            // Find gives null when the box holds no such node.
            MachineConfig config = ChatterAPI.getMachineConfigs(appConfig).Find(c => c.nodeID == nodeID);
            // A background thread does not keep the test process alive after the run.
            Thread thread = new Thread(new FanucMachine(config, appConfig).DoWork) { IsBackground = true };
            thread.Start();
        }

        [Fact]
        public void programStartsAndEachMachineReports()
        {
            service.setCnc("127.0.0.1", cnc(1200));
            // The HSSB CNC has no alarm, message or speed, so 7 and 9 come out empty and 21=0, and
            // macro 500 [250, 1] gives 25.
            service.setCnc("", JObject.Parse("{ 'mode': 3, 'program': 'O2000', 'macros': { '500': [250, 1], '600': [0, 0], '601': [1, 0] } }"));
            string folder = Directory.CreateDirectory(Path.Combine(service.folder, "connector")).FullName;
            File.WriteAllText(Path.Combine(folder, "appSettings.json"), JObject.FromObject(service.appConfig("box-start")).ToString());

            // A host whose culture writes decimals with a comma reports the same values.
            Environment.SetEnvironmentVariable("LC_ALL", "de_DE.UTF-8");
            Process connector = ServiceFixture.start("CHATTER_FANUC.dll", folder);
            // The redirected output is read and thrown away so the program never blocks on a full
            // pipe.
            connector.OutputDataReceived += (sender, e) => { };
            connector.BeginOutputReadLine();
            try
            {
                // The longer wait leaves room for the program to start.
                Assert.Equal(firstBatch, service.next(1, 20000));
                Assert.Equal("1=Edit 2=O2000 6=False 7= 8=False 9= 21=0 100=25 101=Finishing", service.next(2));
            }
            finally
            {
                // Kill(true) also ends any child processes of the program.
                connector.Kill(true);
            }
        }

        [Fact]
        public void pollingSendsEveryValueFirstThenOnlyChanges()
        {
            // Only the spindle speed changes between the two writes, so the second batch holds
            // just 21.
            service.setCnc("127.0.0.11", cnc(1200));
            startMachine(11);
            Assert.Equal(firstBatch, service.next(11));

            service.setCnc("127.0.0.11", cnc(1500));
            Assert.Equal("21=1500", service.next(11));
        }

        [Fact]
        public void heartbeatFollowsThreeIdlePasses()
        {
            service.setCnc("127.0.0.12", cnc(1200));
            startMachine(12);
            Assert.Equal(firstBatch, service.next(12));
            // Timing starts after the first full batch, so the assertion fails if the heartbeat
            // arrives within 2.5 s of it.
            Stopwatch idle = Stopwatch.StartNew();

            Assert.Equal("heartbeat", service.next(12));
            Assert.True(idle.ElapsedMilliseconds > 2500, "heartbeat after " + idle.ElapsedMilliseconds + " ms");
        }

        [Fact]
        public void lostCncIsReportedOnceAndPollingResumes()
        {
            service.setCnc("127.0.0.13", cnc(1200));
            startMachine(13);
            Assert.Equal(firstBatch, service.next(13));

            // The handle stays valid but its ip is gone from the file, so each FOCAS read now
            // returns EW_SOCKET (-16).
            service.setCnc("127.0.0.13", null);
            Assert.Equal("6=True 7=" + FanucMachine.ErrorDescriptions[-16], service.next(13));
            // No batch for 3.5 s shows the loss is not reported again on each pass.
            Assert.Null(service.next(13, 3500));

            service.setCnc("127.0.0.13", cnc(900));
            Assert.Equal("21=900", service.next(13));
        }

        [Fact]
        public void rules()
        {
            // GetMacroVar places dec_val's decimal point in mcr_val.
            service.setCnc("127.0.0.14", JObject.Parse("{ 'macros': { '500': [-12345, 3], '501': [5, 0], '502': [12345, 11] } }"));
            FanucMachine machine = new FanucMachine(new MachineConfig(14, "127.0.0.14", 1, new List<MacroVarConfig>(), new List<MacroVarSwitchConfig>()), service.appConfig("box-test"));
            // The handle is written straight into the machine's field, so GetMacroVar can run
            // without DoWork.
            Assert.Equal(0, Focas1.cnc_allclibhndl3("127.0.0.14", 8193, 6, out machine.HSSBHandle));
            Assert.Equal(-12.345, machine.GetMacroVar(500));
            Assert.Equal(5, machine.GetMacroVar(501));
            // 12345 with dec_val 11 gives 1.2345e-7, compared to 15 decimal places.
            Assert.Equal(1.2345e-7, machine.GetMacroVar(502), 15);

            // The program can't go on without its machines.
            Assert.ThrowsAny<HttpRequestException>(() => ChatterAPI.getMachineConfigs(service.appConfig("no-such-box")));

            Assert.Equal("Unavailable", FanucMachine.ModeString(11));
        }
    }
}
