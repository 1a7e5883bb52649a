/*
 * Stand-in for FANUC's FOCAS library and the CNC behind it, which can't be had here.
 * It declares only what FanucMachine calls. The CNCs' state is a JSON file, read anew at every
 * call: the path in the environment variable FOCAS_CNC, else cnc.json in the working directory.
 * One entry per CNC, keyed by its ip; the key "" is the CNC on HSSB:
 * { "127.0.0.1": { "mode": 1, "program": "O1234", "alarmNo": 1001, "alarmMsg": "SPINDLE OVERHEAT",
 *                  "message": "CHECK COOLANT", "spindleSpeed": 1200,
 *                  "macros": { "500": [-12345, 3], "600": [1, 0] } } }
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

public class Focas1
{
    public enum focas_ret
    {
        EW_SOCKET = -16,
        EW_HSSB = -9,
        EW_HANDLE = -8,
        EW_OK = 0,
        EW_NUMBER = 3
    }

    public class ODBST
    {
        public short aut;
    }

    public class ODBEXEPRG
    {
        public char[] name = new char[36];
    }

    public class ODBALMMSG_data
    {
        public int alm_no;
        public string alm_msg;
    }

    public class ODBALMMSG
    {
        public ODBALMMSG_data msg1 = new ODBALMMSG_data();
    }

    public class OPMSG_data
    {
        public string data;
    }

    public class OPMSG
    {
        public OPMSG_data msg1 = new OPMSG_data();
    }

    public class ODBACT
    {
        public int data;
    }

    public class ODBM
    {
        public int mcr_val;
        public short dec_val;
    }

    private static readonly object sync = new object();
    private static readonly Dictionary<ushort, string> handles = new Dictionary<ushort, string>();
    private static ushort lastHandle = 0;

    /** Reads the state file; a missing file holds no CNC. */
    private static JObject readState()
    {
        string path = Environment.GetEnvironmentVariable("FOCAS_CNC");
        if (string.IsNullOrEmpty(path))
            path = Path.Combine(Directory.GetCurrentDirectory(), "cnc.json");
        return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
    }

    /** Hands out a new handle when the state file holds the CNC at ip. */
    private static short allocate(string ip, short failure, out ushort FlibHndl)
    {
        lock (sync)
        {
            FlibHndl = 0;
            if (readState()[ip] == null)
                return failure;
            FlibHndl = ++lastHandle;
            handles[FlibHndl] = ip;
            return (short)focas_ret.EW_OK;
        }
    }

    /** Finds the CNC behind a handle, or says why there is none. */
    private static short read(ushort FlibHndl, out JToken cnc)
    {
        lock (sync)
        {
            cnc = null;
            if (!handles.TryGetValue(FlibHndl, out string ip))
                return (short)focas_ret.EW_HANDLE;
            cnc = readState()[ip];
            return cnc == null ? (short)focas_ret.EW_SOCKET : (short)focas_ret.EW_OK;
        }
    }

    public static short cnc_startupprocess(int level, string filename)
    {
        return (short)focas_ret.EW_OK;
    }

    public static short cnc_allclibhndl(out ushort FlibHndl)
    {
        return allocate("", (short)focas_ret.EW_HSSB, out FlibHndl);
    }

    public static short cnc_allclibhndl3(string ip, ushort port, int timeout, out ushort FlibHndl)
    {
        return allocate(ip, (short)focas_ret.EW_SOCKET, out FlibHndl);
    }

    public static short cnc_freelibhndl(ushort FlibHndl)
    {
        lock (sync)
        {
            return handles.Remove(FlibHndl) ? (short)focas_ret.EW_OK : (short)focas_ret.EW_HANDLE;
        }
    }

    public static short cnc_statinfo(ushort FlibHndl, ODBST a)
    {
        short ret = read(FlibHndl, out JToken cnc);
        if (ret == (short)focas_ret.EW_OK)
            a.aut = (short?)cnc["mode"] ?? 0;
        return ret;
    }

    public static short cnc_exeprgname(ushort FlibHndl, ODBEXEPRG a)
    {
        short ret = read(FlibHndl, out JToken cnc);
        if (ret == (short)focas_ret.EW_OK)
        {
            string program = (string)cnc["program"] ?? "";
            a.name = new char[36];
            program.CopyTo(0, a.name, 0, Math.Min(program.Length, a.name.Length));
        }
        return ret;
    }

    public static short cnc_rdalmmsg(ushort FlibHndl, short type, ref short num, ODBALMMSG a)
    {
        short ret = read(FlibHndl, out JToken cnc);
        if (ret == (short)focas_ret.EW_OK)
        {
            a.msg1.alm_no = (int?)cnc["alarmNo"] ?? 0;
            a.msg1.alm_msg = a.msg1.alm_no > 0 ? (string)cnc["alarmMsg"] : null;
            num = (short)(a.msg1.alm_no > 0 ? 1 : 0);
        }
        return ret;
    }

    public static short cnc_rdopmsg(ushort FlibHndl, short type, short length, OPMSG a)
    {
        short ret = read(FlibHndl, out JToken cnc);
        if (ret == (short)focas_ret.EW_OK)
            a.msg1.data = (string)cnc["message"];
        return ret;
    }

    public static short cnc_acts(ushort FlibHndl, ODBACT a)
    {
        short ret = read(FlibHndl, out JToken cnc);
        if (ret == (short)focas_ret.EW_OK)
            a.data = (int?)cnc["spindleSpeed"] ?? 0;
        return ret;
    }

    /** A macro is its raw [mcr_val, dec_val] pair; the caller decodes it. */
    public static short cnc_rdmacro(ushort FlibHndl, short number, short length, ODBM a)
    {
        short ret = read(FlibHndl, out JToken cnc);
        if (ret != (short)focas_ret.EW_OK)
            return ret;
        JToken macro = cnc["macros"]?[number.ToString()];
        if (macro == null)
            return (short)focas_ret.EW_NUMBER;
        a.mcr_val = (int)macro[0];
        a.dec_val = (short)macro[1];
        return ret;
    }
}
