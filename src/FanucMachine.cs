/*
 * Polls a FANUC CNC through the FOCAS library and reports changes through ChatterAPI. Connect puts
 * a library handle in HSSBHandle, and every FOCAS read passes that handle. Each LoopStep reads
 * mode, running program, alarm, operator message, spindle speed and the configured macro
 * variables, then compares them with the values saved on the previous step. It sends only the
 * values that differ, or a heartbeat after three quiet steps, and the init flag forces every value
 * out on the first complete step. Failed reads go to LogError and give neutral results (0, an
 * empty string or "Unavailable"), while GetMode's -1 makes LoopStep reconnect.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Globalization;

namespace CHATTER_FANUC
{
    /**
     * Class for serving a Fanuc CNC system
     */
     public class FanucMachine : Machine
     {
        /// <summary>
        /// Connect fills this through an out parameter and every read passes it on. It starts at 0,
        /// and GetMode and GetActiveProgram treat 0 as having no handle.
        /// </summary>
        public UInt16 HSSBHandle = 0;
        /// <summary>
        /// Maps FOCAS return codes to readable text. Connect and LogError fall back to
        /// "Error Code N" for a code missing from this table.
        /// </summary>
        public static Dictionary<short, string> ErrorDescriptions = new Dictionary<short, string>() {
            { -17, "Protocol error: Data from Ethernet Board is incorrect."},
            { -16, "Socket error: Investigate CNC power supply, Ethernet cable and I/F board."},
            { -15, "DLL file error: There is no DLL file for each CNC series corresponding to specified node."},
            { -11, "Bus error: A bus error of CNC system occurred."},
            { -10, "System error 2: A system error of CNC system occurred."},
            { -9, "Communication error of HSSB: Investigate the serial line or I/F board of HSSB."},
            { -8, "Handle number error: Get the library handle number."},
            { -7, "Version mismatch between the CNC/PMC and library: Replace the library or the CNC/PMC control software."},
            { -6, "Abnormal library state: An unanticipated error occurred."},
            { -5, "System error: A system error of CNC occurred."},
            { -4, "Shared RAM parity error: A hardware error occurred."},
            { -3, "FANUC drivers installation error: The drivers required for execution are not installed."},
            { -2, "Reset or stop request: The RESET or STOP button was pressed. Call the termination function"},
            { -1, "Busy: Wait until the completion of CNC processing, or retry."},
            { 0, "Normal termination"},
            { 1, "Function is not executed, or not available"},
            { 2, "Data block length error, error of number of data: Check and correct the data block length or number of data."},
            { 3, "Data number error: Check and correct the data number."},
            { 4, "Data attribute error: Check and correct the data attribute."},
            { 5, "Data error: Check and correct the data. The following operations could not be found: \nDelete specified program, \nSearch specified program, \nStart uploading NC program"},
            { 6, "No option: There is no corresponding CNC option."},
            { 7, "Write protection: Write operation is prohibited."},
            { 8, "Memory overflow: CNC tape memory is overflowed."},
            { 9, "CNC parameter error: CNC parameter is set incorrectly."},
            { 10, "Buffer empty/full: Wait until completion of CNC processing, or retry."},
            { 11, "Path number error: A path number is incorrect."},
            { 12, "CNC mode error: Correct the CNC mode."},
            { 13, "CNC execution rejection: Check the condition of execution."},
            { 14, "Data server error: Some error occurred at the data server."},
            { 15, "Alarm: The function cannot be executed due to an alarm in CNC. Remove the cause of alarm."},
            { 16, "Stop: CNC status is stop or emergency."},
            { 17, "Data protection error: Data is protected by the CNC data protection function."}
        };


        /**
         * Constructor for a Fanuc Machine
         */
        public FanucMachine(MachineConfig config, AppConfig AppCfg) : base(config, AppCfg)
        {

        }

        /**
         * Method to perform startup tasks
         */
        protected override void Start()
        {
            Console.WriteLine("Starting");
        }



        /**
         * Connect to a specified node in a machine. 
         */
        protected override void Connect()
        {
            Console.WriteLine("Connecting...");

            // Create library handle
            short ret = Focas1.cnc_startupprocess(0, "~/focas2.log");

            // A null or empty IP selects cnc_allclibhndl, the call that takes no address; any
            // other value opens a handle to that address over Ethernet.
            if (string.IsNullOrEmpty(this.ipAddress))
            {
                ret = Focas1.cnc_allclibhndl(out HSSBHandle);
            }
            else
            {
                ret = Focas1.cnc_allclibhndl3(this.ipAddress, 8193, 6, out HSSBHandle);
            }

            // Only this branch sets isConnected, so Loop keeps calling Connect until a handle is
            // obtained.
            if (ret == (short)Focas1.focas_ret.EW_OK)
            {
                Console.WriteLine("We are connected!");
                Console.WriteLine(HSSBHandle);
                Console.WriteLine("\n********\n");
                isConnected = true;
            }
            else
            {
                Console.WriteLine("Error:");
                Console.WriteLine(ret);
                string description = ErrorDescriptions.GetValueOrDefault(ret, "Error Code " + ret);
                Console.WriteLine(description);

                // A failed connect is reported the way LoopStep reports an alarm: data type 6 set
                // to True and data type 7 carrying the error description.
                List<Transaction> sendData = new List<Transaction>();
                sendData.Add(new Transaction(this.id, 6, "True"));
                sendData.Add(new Transaction(this.id, 7, description));

                Dictionary<string, string> payloadHeaders = new Dictionary<string, string>() {
                        { "nodeID", this.id.ToString() },
                        { "key", this.appCfg.key }
                };

                if(this.isConnected){
                    //Fire and forget! We are alone in a dark room and we have died! (actually our node is offline)
                    ChatterAPI.sendData(sendData, payloadHeaders, this.appCfg);
                }

                // Clearing isConnected makes the next Loop call retry Connect instead of polling.
                isConnected = false;
            }
        }

        /// <summary>
        /// Reads every value first, then queues a Transaction for each difference under a fixed
        /// data type ID (1 mode, 2 program, 6 alarm flag, 7 alarm text, 8 message flag, 9 message
        /// text, 21 spindle speed, plus each configured fkDataType). The saved fields are
        /// overwritten only at the end, so an early return on mode -1 leaves the previous values
        /// and init untouched.
        /// </summary>
        protected override async void LoopStep()
        {
            Console.WriteLine("Loop Stepping");
            List<Transaction> transactions = new List<Transaction>();


            // A result of -1 from GetMode means no handle or a failed status read, and it is the
            // only condition here that forces a reconnect. Connect runs while still connected, so a
            // failure there is reported once and clears isConnected.
            short newMode = (short)GetMode();

            if (newMode == -1)
            {
                Connect();
                return; 
            }

            String newProgram = GetActiveProgram();

            String newAlarmContents = GetAlarm();

            String newMessageContents = GetMessage();

            Int64 newSpindleSpeed = GetSpindleSpeed();

            bool newAlarmState = !string.IsNullOrEmpty(newAlarmContents);

            bool newMessageState = !string.IsNullOrEmpty(newMessageContents);

            // changed is a field, so it is cleared here to let only this step's comparisons choose
            // between sending data and counting toward a heartbeat.
            changed = false;


            // Each variable is compared as an exact double against its last reading, and the
            // stored value is updated whether or not it changed. The invariant culture makes 12.5
            // go out as "12.5", never "12,5".
            this.macroVars.ForEach(macroVar =>
            {
                double value = this.GetMacroVar((short)macroVar.macroVarLocation);
                if (value != macroVar.value || !this.init)
                {
                    transactions.Add(new Transaction(this.id, macroVar.fkDataType, value.ToString(CultureInfo.InvariantCulture)));
                    Console.WriteLine(macroVar.fkDataType + " CHANGED!");
                    changed = true;
                }
                macroVar.value = value;
            });


            // A switch turns several macro variables into one string. Every option whose variable
            // reads exactly 1 overwrites the switch's value, so if two read 1 the later option in
            // the list wins. If none reads 1, the previous value is kept, and a failed read
            // returns 0, so it never selects an option.
            this.macroVarSwitches.ForEach(macroVarSwitch =>
            {

                string currentMacroVarSwitchValue = macroVarSwitch.value;

                macroVarSwitch.switchVals.ForEach(switchVal =>
                {
                    double value = this.GetMacroVar((short)switchVal.macroVarLocation);
                    if (value == 1)
                    {
                        macroVarSwitch.value = switchVal.switchVal;
                    }
                });

                // The comparison uses the value captured before the options ran, because value
                // itself is changed in place above.
                if (macroVarSwitch.value != currentMacroVarSwitchValue
                    || !this.init
                )
                {
                    transactions.Add(new Transaction(this.id, macroVarSwitch.fkDataType, macroVarSwitch.value));
                    changed = true;
                }

            });




            // The mode is sent as its ModeString text, e.g. 1 becomes "Memory", but the raw short
            // is what gets stored and compared.
            if (this.mode != newMode || !init)
            {
                transactions.Add(new Transaction(this.id, 1, ModeString(newMode)));
                changed = true;
            }

            if (this.program != newProgram || !init)
            {
                transactions.Add(new Transaction(this.id, 2, newProgram));
                changed = true;
            }

            // An empty string means no alarm, so clearing an alarm sends an empty type 7 value as
            // well as type 6 False.
            if (this.alarmContents != newAlarmContents || !init)
            {
                transactions.Add(new Transaction(this.id, 7, newAlarmContents));
                changed = true;
            }

            if (this.messageContents != newMessageContents || !init)
            {
                transactions.Add(new Transaction(this.id, 9, newMessageContents));
                changed = true;
            }

            if (this.alarmActive != newAlarmState || !init)
            {
                if (newAlarmState)
                {
                    transactions.Add(new Transaction(this.id, 6, "True"));
                }
                else
                {
                    transactions.Add(new Transaction(this.id, 6, "False"));
                }
                changed = true;
            }

            if (this.messageActive != newMessageState || !init)
            {
                if (newMessageState)
                {
                    transactions.Add(new Transaction(this.id, 8, "True"));
                }
                else
                {
                    transactions.Add(new Transaction(this.id, 8, "False"));
                }
                changed = true;
            }

            if (this.spindleSpeed != newSpindleSpeed || !init)
            {
                transactions.Add(new Transaction(this.id, 21, newSpindleSpeed.ToString()));
                changed = true;
            }

            // loopCounter counts unchanged steps in a row, and any change resets it to 0. After
            // three quiet steps it reaches 3, a heartbeat is sent below and the counter returns to
            // 0.
            if (changed)
            {
                loopCounter = 0;
            }
            else
            {
                loopCounter++;
            }

            Dictionary<string, string> payloadHeaders = new Dictionary<string, string>() {
                        { "nodeID", this.id.ToString() },
                        { "key", this.appCfg.key }
                };

            Console.WriteLine("Counter: " + this.loopCounter);

            // With a 5000 ms frequency, a machine with no changes sends a heartbeat about every 15
            // seconds, plus processing time.
            if (changed)
            {
                await ChatterAPI.sendData(transactions, payloadHeaders, this.appCfg);
            }
            else if (this.loopCounter == 3)
            {
                await ChatterAPI.sendHeartbeat(payloadHeaders, this.appCfg);
                this.loopCounter = 0;
            }

            //Save Values
            this.mode = newMode;
            this.program = newProgram;
            this.alarmContents = newAlarmContents;
            this.messageContents = newMessageContents;
            this.messageActive = newMessageState;
            this.alarmActive = newAlarmState;
            this.spindleSpeed = newSpindleSpeed;

            // From here on, unchanged values are no longer sent, because this first complete step
            // has already reported each one.
            this.init = true;
        }

        /**
         * Method to print data locally
         */
        protected override void Log()
        {
            // Loop calls Log before LoopStep, so these lines show the values saved by the previous
            // step; on the first pass they are the field defaults.
            Console.WriteLine("----------------------------");
            Console.WriteLine("Current Mode: " + ModeString(this.mode));
            Console.WriteLine("Current Program: " + this.program);
            Console.WriteLine("Current Tool: " + this.tool);
            Console.WriteLine("Current Pallet: " + this.pallet);
            Console.WriteLine("Parts Count: " + this.partCount);
            Console.WriteLine("Parts Goal: " + this.partGoal);
            Console.WriteLine("Handle: " + this.HSSBHandle);

            Console.WriteLine("Alarm: " + this.alarmActive);
            Console.WriteLine("Message: " + this.messageActive);
            Console.WriteLine("----------------------------");
        }

        /**
         * Update all stored values with current CNC values
         */
        protected override void UpdateValues()
        {
            Console.WriteLine("Updating Values");
        }


        /**
         * Perform termination tasks
         */
        protected override void Disconnect()
        {
            Focas1.cnc_freelibhndl(this.HSSBHandle);
        }


        /// <summary>
        /// Rebuilds the decimal from the integer mcr_val and the decimal-place count dec_val: the
        /// magnitude is padded to nine digits, a point is inserted and the sign is restored.
        /// Example: mcr_val -12345 with dec_val 3 gives "000012345", then "000012.345", then
        /// "-000012.345", which parses to -12.345. A failed read is logged and returns 0, the same
        /// result as a real zero.
        /// </summary>
        public double GetMacroVar(short variableNumber)
        {
            short ret;
            Focas1.ODBM mValue = new Focas1.ODBM();
            ret = Focas1.cnc_rdmacro(this.HSSBHandle, variableNumber, 10, mValue);
            if (ret == (short)Focas1.focas_ret.EW_OK)
            {
                string s = string.Format("{0:d9}", Math.Abs(mValue.mcr_val));

                if (0 <= mValue.dec_val && mValue.dec_val <= 9)
                {
                    // Inserting at 9 - dec_val leaves dec_val digits after the point; with dec_val
                    // 0, "000000042." parses to 42. A negative dec_val skips the insert, so the
                    // digits are read as a whole number.
                    s = s.Insert(9 - mValue.dec_val, ".");
                }
                else if (mValue.dec_val > 9)
                {
                    // More than nine decimal places won't fit in nine digits, so the value is read
                    // as 0.mcr_val and divided by 10^(dec_val - 9). Example: mcr_val 123 with
                    // dec_val 11 gives 0.000000123 / 100 = 1.23e-9.
                    s = s.Insert(0, ".");
                    double multiplier = Convert.ToDouble(s, CultureInfo.InvariantCulture);
                    multiplier = multiplier / Math.Pow(10, (mValue.dec_val - 9));

                    return mValue.mcr_val < 0 ? -multiplier : multiplier;
                }

                if (mValue.mcr_val < 0)
                    s = "-" + s;

                return Convert.ToDouble(s, CultureInfo.InvariantCulture);
            }
            else
            {
                LogError(ret);
                return 0;
            }
        }

        /// <summary>
        /// Makes the same alarm read as GetAlarm, reduced to whether the first returned alarm has a
        /// positive number; a failed read counts as no alarm.
        /// </summary>
        protected override bool CheckAlarm()
        {
            short ret;

            Focas1.ODBALMMSG alarmMessage = new Focas1.ODBALMMSG();
            short number = 10;
            ret = Focas1.cnc_rdalmmsg(this.HSSBHandle, -1, ref number, alarmMessage);
            if (ret == (short)Focas1.focas_ret.EW_OK)
            {
                return alarmMessage.msg1.alm_no > 0;
            }
            else
            {
                LogError(ret);
                return false;
            }
        }
        /// <summary>
        /// Builds the text from the first alarm entry only, as "number - message", e.g. alm_no 5
        /// with message X gives "5 - X". No alarm and a failed read both give an empty string,
        /// which LoopStep treats as alarm inactive.
        /// </summary>
        protected override string GetAlarm()
        {
            short ret;
            Focas1.ODBALMMSG alarmMessage = new Focas1.ODBALMMSG();
            short number = 10;
            string alarmString;

            ret = Focas1.cnc_rdalmmsg(this.HSSBHandle, -1, ref number, alarmMessage);
            if (ret == (short)Focas1.focas_ret.EW_OK)
            {
                if (alarmMessage.msg1.alm_no > 0)
                {
                    alarmString = alarmMessage.msg1.alm_no.ToString() + " - " + alarmMessage.msg1.alm_msg;
                }
                else
                {
                    alarmString = "";
                }
            }
            else
            {
                alarmString = "";
                LogError(ret);
            }
            return alarmString;
        }

        /// <summary>
        /// Returns the first operator message's text, or an empty string when that text is null or
        /// the read fails; LoopStep treats any non-empty text as an active message.
        /// </summary>
        protected override string GetMessage()
        {
            short ret;
            Focas1.OPMSG message = new Focas1.OPMSG();
            string messageString;

            ret = Focas1.cnc_rdopmsg(this.HSSBHandle, 0, 262, message);

            if (ret == (short)Focas1.focas_ret.EW_OK)
            {
                if (message.msg1.data != null)
                {
                    messageString = message.msg1.data;
                }
                else
                {
                    messageString = "";
                }
            }
            else
            {
                messageString = "";
                LogError(ret);
            }

            return messageString;
        }


        /// <summary>
        /// Returns the spindle speed from cnc_acts, or 0 when the read fails, so a failed read and
        /// a stopped spindle report the same value.
        /// </summary>
        protected override Int64 GetSpindleSpeed()
        {
            if (this.HSSBHandle == 0)
                Console.WriteLine("Invalid Handle");
            short ret;
            Focas1.ODBACT data = new Focas1.ODBACT();
            ret = Focas1.cnc_acts(HSSBHandle, data);
            if (ret == (short)Focas1.focas_ret.EW_OK)
                return data.data;
            else
            {
                LogError(ret);
                return 0;
            }
        }



        /// <summary>
        /// Removes control characters, NUL included, from the fixed char array before the name is
        /// compared and sent. With no handle or a failed read, it returns "Unavailable", which
        /// LoopStep sends like any other name.
        /// </summary>
        protected override String GetActiveProgram()
        {
            if (this.HSSBHandle == 0)
                return "Unavailable";
            short ret;
            Focas1.ODBEXEPRG actProgNum = new Focas1.ODBEXEPRG();
            ret = Focas1.cnc_exeprgname(this.HSSBHandle, actProgNum);
            if (ret == (short)Focas1.focas_ret.EW_OK)
                return new string(actProgNum.name.Where(c => !char.IsControl(c)).ToArray());
            else
            {
                LogError(ret);
                return "Unavailable";
            }
        }

        /// <summary>
        /// Returns the aut field of the status read, which ModeString turns into text. -1 stands
        /// for no handle or a failed read and falls outside the 0 to 10 range that ModeString
        /// names.
        /// </summary>
        protected override int GetMode()
        {
            if (this.HSSBHandle == 0)
            {
                return -1;
            }
            short ret;
            Focas1.ODBST data = new Focas1.ODBST();
            ret = Focas1.cnc_statinfo(HSSBHandle, data);

            if (ret == (short)Focas1.focas_ret.EW_OK)
            {
                return data.aut;
            }
            else
            {
                LogError(ret);
                return -1;
            }
        }


        /// <summary>
        /// Any value outside 0 to 10, including GetMode's -1, maps to "Unavailable".
        /// </summary>
        public static String ModeString(short mode)
        {
            switch (mode)
            {
                case 0:
                    return "MDI";
                case 1:
                    return "Memory";
                case 2:
                    return "****";
                case 3:
                    return "Edit";
                case 4:
                    return "HND";
                case 5:
                    return "Jog";
                case 6:
                    return "T-JOG";
                case 7:
                    return "T-HND";
                case 8:
                    return "INC";
                case 9:
                    return "REF";
                case 10:
                    return "RMT";
                default:
                    return "Unavailable";
            }
        }



        /// <summary>
        /// CallerMemberName fills in the calling method's name.
        /// </summary>
        public static void LogError(short error, [CallerMemberName]string caller=null)
        {
            // The cast to focas_ret gives a name when the enum defines the code, and an undefined
            // code prints as its number; the table lookup below adds the longer description.
            if(caller != null)
                Console.WriteLine("Error in " + caller + ": " + ((Focas1.focas_ret)error).ToString() + ", Error Code " + error);
            else
                Console.WriteLine("Error: " + ((Focas1.focas_ret)error).ToString() + ", Error Code " + error);
            Console.WriteLine(ErrorDescriptions.GetValueOrDefault(error, "Error Code " + error));

        }
         }
}
