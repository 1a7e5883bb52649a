/*
 * Holds the polling loop that subclasses fill in. DoWork calls Start, and then StartLoop repeats
 * Loop and sleeps frequency milliseconds, forever, on the calling thread. Loop calls Connect while
 * isConnected is false; otherwise it times UpdateValues, Log and LoopStep, run in that order. The
 * protected state fields keep the last reported values that a subclass's LoopStep compares new
 * readings against.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;

namespace CHATTER_FANUC
{
    /**
     * Class for any kind of machine
     */
    public abstract class Machine
    {
        protected int id;
        protected int frequency;
        protected string ipAddress;

        protected List<MacroVarConfig> macroVars;

        protected List<MacroVarSwitchConfig> macroVarSwitches;



        /***********************************/
        /****** Machine State Parameters ******/

        protected Int16 mode;
        protected string program;
        protected int partCount;
        protected int partGoal;
        protected int pallet;
        protected bool alarmActive;
        protected string alarmContents;
        protected bool messageActive;
        protected string messageContents;
        protected int tool;
        protected Int64 spindleSpeed;
        /// <summary>
        /// False until a subclass's first complete LoopStep; while false, every value is sent
        /// whether or not it changed.
        /// </summary>
        protected bool init;
        /// <summary>
        /// FanucMachine counts unchanged steps here and resets it to 0 on a change or after the
        /// heartbeat at 3.
        /// </summary>
        protected int loopCounter;
        protected AppConfig appCfg;
        protected bool changed = true;
        /// <summary>
        /// The lists are assigned by reference, so macroVars and macroVarSwitches are the config's
        /// own lists and LoopStep's updates show through them. A null macroVars list throws at the
        /// ForEach below.
        /// </summary>
        public Machine(MachineConfig config, AppConfig AppCfg)
        {
            this.appCfg = AppCfg;
            this.ipAddress = config.ip;
            this.id = config.nodeID;
            this.frequency = config.frequency;
            this.macroVars = config.macroVars;
            this.macroVarSwitches = config.macroVarSwitches;
            this.loopCounter = 0;
            Console.WriteLine("Here are your macros:");
            this.macroVars.ForEach(mv => {

                Console.WriteLine(mv.fkDataType);
                Console.WriteLine(mv.macroVarLocation);
            });
        }

        // Method to start the machine and run its polling loop
        public void DoWork()
        {
            this.Start();
            this.StartLoop(this.frequency);
        }
        /// <summary>
        /// An auto-property that starts false, so the first Loop call connects before any reading.
        /// </summary>
        protected bool isConnected { get; set; }

        /**
         * Start Loop Execution
         */
        protected void StartLoop(int frequency)
        {
            // Never exits; the sleep follows each Loop, so one cycle lasts frequency plus the time
            // Loop takes.
            while (true)
            {
                Loop();
                Thread.Sleep(frequency);
            }
        }

        private void Loop()
        {
            //we can't do anything without connection
            if (!isConnected)
            {
                Console.WriteLine("Disconnected, reconnecting...");
                this.Connect();
                return;
            }


            Stopwatch sw = new Stopwatch();


            //let's start a stopwatch
            sw.Start();

            //update those values!
            this.UpdateValues();

            //let's see how we did
            this.Log();

            //loop step
            this.LoopStep();

            //Stop the stopwatch
            sw.Stop();

            //Print execution time
            Console.WriteLine("Process Completed in " + sw.Elapsed.TotalMilliseconds + " ms");

            // Only prints a warning; the next sleep still waits the full frequency.
            if (sw.Elapsed.TotalSeconds > 1)
            {
                Console.WriteLine("\n******************************************");
                Console.WriteLine("WARNING: PROCESS TOOK LONGER THAN 1 SECOND");
                Console.WriteLine("******************************************\n");
            }
        }



        /************************/
        /******* Abstract Methods ******/
        protected abstract void Start();
        protected abstract void Connect();
        protected abstract void Log();
        protected abstract void LoopStep();

        protected abstract void UpdateValues();


        protected abstract void Disconnect();
        protected abstract bool CheckAlarm();
        protected abstract String GetAlarm();

        protected abstract String GetMessage();

        protected abstract Int64 GetSpindleSpeed();



        protected abstract String GetActiveProgram();

        protected abstract int GetMode();
    }
}
