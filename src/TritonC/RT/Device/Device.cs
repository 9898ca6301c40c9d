/*
 * Reads the PLC clock from six analog inputs and models the chamber lid. Two operations drive its
 * open and close valves, and its data reports the position from two cylinder sensors.
 */
using System;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.IOCore;
using Torrozo.TritonC.RT.Simulator;

namespace Torrozo.TritonC.RT.Device
{
    public static class DeviceModel
    {
        public static DateTime PlcDateTime
        {
            get
            {
                // Each field is an analog value truncated to int; AI_Time supplies the hour
                // argument.
                return new DateTime((int)IO.AI[IoNameTritonC.AI_Year].Value, (int)IO.AI[IoNameTritonC.AI_Month].Value, (int)IO.AI[IoNameTritonC.AI_Day].Value,
                    (int)IO.AI[IoNameTritonC.AI_Time].Value, (int)IO.AI[IoNameTritonC.AI_Minute].Value, (int)IO.AI[IoNameTritonC.AI_Second].Value);
            }
        }
    }

    /// <summary>
    /// Software DIs beside the PLC ones, set from the chamber pressure and read by the interlock.
    /// </summary>
    public class LogicDi
    {
        public const string ATM = "ATM";
        public const string Vacuum = "Vacuum";
    }

    public class Lid : BaseDevice
    {
        public Lid()
        {
            Operations["OpenLid"] = args => Move(IoNameTritonC.DO_chamber_open_valve, IoNameTritonC.DO_chamber_close_valve);
            Operations["CloseLid"] = args => Move(IoNameTritonC.DO_chamber_close_valve, IoNameTritonC.DO_chamber_open_valve);
        }

        public override object Data
        {
            get
            {
                // Extend wins if both sensors are on; neither sensor on gives Unknown.
                var status = IO.DI[IoNameTritonC.DI_cylinder_extend_state].Value ? LidStatus.Open
                    : IO.DI[IoNameTritonC.DI_cylinder_retract_state].Value ? LidStatus.Close : LidStatus.Unknown;
                return new AITLidData { Status = status };
            }
        }

        private bool Move(string on, string off)
        {
            string reason;
            // The on valve is set first; the off valve is cleared only if that write succeeded,
            // and the reason is dropped.
            return IO.DO[on].SetValue(true, out reason) && IO.DO[off].SetValue(false, out reason);
        }
    }
}
