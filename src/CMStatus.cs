/*
 * Waits until a Windows service is running, then reads a block of firmware settings over WMI and
 * applies each value that differs through the tuning library, and finally checks whether some
 * controls are above their defaults. Main polls the service, builds a TuningInfo to initialize the
 * library and cache its enabled controls in TuningControls, and then calls Compare_BIOS_XTU
 * followed by GetCPUMemoryOC_status. Both methods look up controls by numeric Id in that shared
 * list. Each writes the same event-log entry when a raised value or a nonzero 0x40 control is
 * found, so one run can log it twice.
 */
using System;
using System.Collections.Generic;
using Intel.Overclocking.SDK.Tuning;
using System.Management;
using System.ServiceProcess;
using System.Threading;
using System.Diagnostics;

namespace CMStatus
{    
    class Program
    {
        /// <summary>
        /// Main sets Source and Log before anything is written, so WriteEntry goes to the "OutLog"
        /// log under the "PowerBIOSServer_Out" source.
        /// </summary>
        static EventLog outlog = new EventLog();
        static TuningInfo tuningInfo;
        /// <summary>
        /// Assigned only at the start of Compare_BIOS_XTU, so Set_TuningID works only after that
        /// method has begun.
        /// </summary>
        static ITuningLibrary tuningLibrary;
        /// <summary>
        /// Filled once in Main, before either checking method runs; every Find by Id in this class
        /// reads this list, and an Id not in it is skipped.
        /// </summary>
        private static List<ClientTuningControl> TuningControls { get; set; }
        static void Main(string[] args)
        {
            // Becomes true only when the service reports Running; the loop below has no timeout
            // and keeps polling every five seconds until then.
            bool isRunning = false;
            outlog.Source = "PowerBIOSServer_Out";
            outlog.Log = "OutLog";                        

            ServiceController myService = new ServiceController();
            myService.ServiceName = "XTU3SERVICE";
            if (myService.Status == ServiceControllerStatus.Running) { isRunning = true; }
            while (isRunning == false)
            {
                Thread.Sleep(5000);
                myService.Refresh();
                // Only a Stopped service is started; pending states such as StartPending just wait
                // for the next poll.
                if (myService.Status == ServiceControllerStatus.Stopped)
                {
                    myService.Start();
                }
                else if (myService.Status == ServiceControllerStatus.Running) { isRunning = true; }
            }
            // Building TuningInfo initializes the tuning library, and the list it returns must
            // exist before Compare_BIOS_XTU or GetCPUMemoryOC_status calls Find on it.
            tuningInfo = new TuningInfo();
            TuningControls = tuningInfo.GetAvailableControls();

            Compare_BIOS_XTU();
            // The loop above exits only once isRunning is true, so this check always passes.
            if (isRunning == true)
            {
                
                GetCPUMemoryOC_status();
            }
        }
        /// <summary>
        /// Flags a warning when any listed control's ActiveValue exceeds its DefaultValue, or when
        /// control 0x40 has a nonzero active value, and logs one entry if either holds. For
        /// example, a default of 125 and an active value of 150 on 0x1D set warningOC. Controls
        /// missing from TuningControls are ignored, and this method changes no settings.
        /// </summary>
        static void GetCPUMemoryOC_status()
        {
            bool warningOC = false;
            bool mc_timingsOC = false;

            if (TuningControls.Find(x => x.Id == 0x1D) != null)  //Package PowerTDP
            {
                decimal def_val = TuningControls.Find(x => x.Id == 0x1D).DefaultValue;
                decimal act_val = TuningControls.Find(x => x.Id == 0x1D).ActiveValue;
                if (act_val > def_val) { warningOC = true; }
            }
            if (TuningControls.Find(x => x.Id == 0x1E) != null)  //PowerTDP TimeWindow
            {
                decimal def_val = TuningControls.Find(x => x.Id == 0x1E).DefaultValue;
                decimal act_val = TuningControls.Find(x => x.Id == 0x1E).ActiveValue;
                if (act_val > def_val) { warningOC = true; }
            }
            if (TuningControls.Find(x => x.Id == 0x1F) != null)  //IccMaximum
            {
                decimal def_val = TuningControls.Find(x => x.Id == 0x1F).DefaultValue;
                decimal act_val = TuningControls.Find(x => x.Id == 0x1F).ActiveValue;
                if (act_val > def_val) { warningOC = true; }
            }
            if (TuningControls.Find(x => x.Id == 0x20) != null)  //IccMaximumOverride
            {
                decimal def_val = TuningControls.Find(x => x.Id == 0x20).DefaultValue;
                decimal act_val = TuningControls.Find(x => x.Id == 0x20).ActiveValue;
                if (act_val > def_val) { warningOC = true; }
            }
            if (TuningControls.Find(x => x.Id == 0x2A) != null)  //ProcHot
            {
                decimal def_val = TuningControls.Find(x => x.Id == 0x2A).DefaultValue;
                decimal act_val = TuningControls.Find(x => x.Id == 0x2A).ActiveValue;
                if (act_val > def_val) { warningOC = true; }
            }
            if (TuningControls.Find(x => x.Id == 0x2B) != null)  //ProcHot offset
            {
                decimal def_val = TuningControls.Find(x => x.Id == 0x2B).DefaultValue;
                decimal act_val = TuningControls.Find(x => x.Id == 0x2B).ActiveValue;
                if (act_val > def_val) { warningOC = true; }
            }
            if (TuningControls.Find(x => x.Id == 0x60) != null)  //GT render clock limit
            {
                decimal def_val = TuningControls.Find(x => x.Id == 0x60).DefaultValue;
                decimal act_val = TuningControls.Find(x => x.Id == 0x60).ActiveValue;
                if (act_val > def_val) { warningOC = true; }
            }
            if (TuningControls.Find(x => x.Id == 0x61) != null)  //GT Clock Limit 
                {
                decimal def_val = TuningControls.Find(x => x.Id == 0x61).DefaultValue;
                decimal act_val = TuningControls.Find(x => x.Id == 0x61).ActiveValue;
                if (act_val > def_val) { warningOC = true; }
            }
            // The flag is cleared only when the value's text form is exactly "0"; any other text
            // sets it.
            if (TuningControls.Find(x => x.Id == 0x40) != null)  //voltage guardband
                {
                if (TuningControls.Find(x => x.Id == 0x40).ActiveValue.ToString() == "0") { mc_timingsOC = false; }
                else
                {
                    mc_timingsOC = true;
                };
            }
            if(warningOC || mc_timingsOC == true) { outlog.WriteEntry("Arg666^" + 3); }
        }
        
        /// <summary>
        /// Reads a byte array from a WMI method and walks fixed offsets from 192 to 222, decoding
        /// little-endian fields and comparing each with a tuning control's ActiveValue.
        /// Set_TuningID is called only when they differ, and controls absent from TuningControls
        /// are skipped. Any exception ends the method silently, so settings applied before the
        /// failure stay applied and later ones are not.
        /// </summary>
        static void Compare_BIOS_XTU()
        {            
            // Starts at 1 so the PL1 log line has a value even when the first branch below skips
            // reading the control.
            decimal cur_active = 1;
            decimal Val = 0;
            bool warningOC = false;
            bool mc_timingsOC = false;

            try
            {
                tuningLibrary = TuningLibrary.Instance;
                // Invokes "GetXMP" with no input on the named WMI instance and reads the "bytes"
                // property of the embedded "Data" object.
                ManagementObject wmiObject = new ManagementObject(@"root\WMI", @"GARNELIA_GET.InstanceName='ACPI\PNP0C14\0_0'", null);
                ManagementBaseObject results = wmiObject.InvokeMethod("GetXMP", null, null);
                ManagementBaseObject data = results["Data"] as ManagementBaseObject;
                // Offsets up to 222 are read from the array WMI returns, so a shorter array throws
                // and is caught below.
                byte[] DataByte = (byte[])data.GetPropertyValue("bytes");
                // Bytes 0 and 1 form a little-endian 16-bit value; for example 01 00 gives 1, and
                // the method then returns without tuning or logging anything.
                if ((DataByte[1] << 8) + DataByte[0] == 1) { return; }
                // Bytes 192 to 195 are a little-endian 32-bit value divided by 1000. For example
                // 40 9C 00 00 is 40000, giving 40; E8 03 00 00 is 1000, giving 1.
                Val = ((uint)DataByte[195] << 24) | (DataByte[194] << 16) | (DataByte[193] << 8) | (DataByte[192]);
                Val = Val / 1000;
                // A decoded 1 does not set control 0x30 to 1; that control instead gets the 32-bit
                // value from bytes 8 to 11, divided by 1000 in the same way.
                if (Val == 1)
                {
                    decimal Val2 = ((uint)DataByte[11] << 24) | (DataByte[10] << 16) | (DataByte[9] << 8) | (DataByte[8]);
                    Val2 = Val2 / 1000;
                    if (TuningControls.Find(x => x.Id == 0x30) != null) //PL2
                    {
                        Set_TuningID(0x30, Val2);
                    }
                }
                else
                {
                    if (TuningControls.Find(x => x.Id == 0x30) != null)
                    {
                        cur_active = TuningControls.Find(x => x.Id == 0x30).ActiveValue;
                        if (Val != cur_active)
                        {
                            Set_TuningID(0x30, Val);
                        }
                    }
                }
                
                // On the Val == 1 path cur_active keeps its starting value of 1, so the entry then
                // shows 1 rather than the control's active value.
                outlog.WriteEntry("PL1=" + cur_active + " B:" + Val);
                //POWER Long duration

                Val = (DataByte[203] << 8) | (DataByte[202]);
                // Bytes 202 and 203 form a 16-bit value that, unlike the wider fields, is applied
                // without dividing by 1000.
                if (TuningControls.Find(x => x.Id == 0x42) != null)
                {
                    cur_active = TuningControls.Find(x => x.Id == 0x42).ActiveValue;
                    if (Val != cur_active)
                    {
                        Set_TuningID(0x42, Val);
                    }
                }
                //POWER Short duration enable
                Val = DataByte[201];
                if (TuningControls.Find(x => x.Id == 0x31) != null)
                {
                    cur_active = TuningControls.Find(x => x.Id == 0x31).ActiveValue;
                    // When byte 201 is not 1, control 0x31 is forced to 1; Val still holds that
                    // byte, so the duration block below runs only on a pass where the byte already
                    // reads 1.
                    if (Val != 1)
                    {
                        Set_TuningID(0x31, 1);
                    }
                    if (Val == 1)
                    {
                        // Bytes 197 to 200 are decoded and scaled by 1000 the same way as bytes
                        // 192 to 195.
                        Val = ((uint)DataByte[200] << 24) | (DataByte[199] << 16) | (DataByte[198] << 8) | (DataByte[197]);
                        Val = Val / 1000;
                        if (TuningControls.Find(x => x.Id == 0x2F) != null)
                        {
                            cur_active = TuningControls.Find(x => x.Id == 0x2F).ActiveValue;
                            if (Val != cur_active)
                            {
                                Set_TuningID(0x2F, Val);
                            }
                        }
                    }
                }

                //Cpu speed throttle
                Val = DataByte[208];
                if (TuningControls.Find(x => x.Id == 0x1D) != null)
                {
                    cur_active = TuningControls.Find(x => x.Id == 0x1D).ActiveValue;
                    if (Val != cur_active)
                    {
                        Set_TuningID(0x1D, Val);
                    }

                    // warningOC depends only on this control: byte 208 above the default sets it
                    // and anything else clears it. If 0x1D is absent, it stays false.
                    decimal def_val = TuningControls.Find(x => x.Id == 0x1D).DefaultValue;
                    if (Val > def_val) { warningOC = true; } else { warningOC = false; }

                }
                //ICC maximum
                Val = DataByte[209];
                // Bytes 209 to 212 are each applied as raw single-byte values with no scaling.
                if (TuningControls.Find(x => x.Id == 0x1E) != null)
                {
                    cur_active = TuningControls.Find(x => x.Id == 0x1E).ActiveValue;
                    if (Val != cur_active)
                    {
                        Set_TuningID(0x1E, Val);
                    }
                }
                //IccMaximumOverride
                Val = DataByte[210];
                if (TuningControls.Find(x => x.Id == 0x1F) != null)
                {
                    cur_active = TuningControls.Find(x => x.Id == 0x1F).ActiveValue;
                    if (Val != cur_active)
                    {
                        Set_TuningID(0x1F, Val);
                    }
                }
                //ICC Limit
                Val = DataByte[211];
                if (TuningControls.Find(x => x.Id == 0x20) != null)
                {
                    cur_active = TuningControls.Find(x => x.Id == 0x20).ActiveValue;
                    if (Val != cur_active)
                    {
                        Set_TuningID(0x20, Val);
                    }
                }
                //Package PowerTDP
                Val = DataByte[212];
                if (TuningControls.Find(x => x.Id == 0x4C) != null)
                {
                    cur_active = TuningControls.Find(x => x.Id == 0x4C).ActiveValue;
                    if (Val != cur_active)
                    {
                        Set_TuningID(0x4C, Val);
                    }
                    
                } 
                //VDD2 mc_over_volt
                Val = (DataByte[215] << 8) | (DataByte[214]);
                // For example, bytes 214 and 215 reading 46 05 give 1350, which becomes 1.35.
                Val = Val / 1000;
                if (TuningControls.Exists(x => x.Id == 2))
                {
                    cur_active = TuningControls.Find(x => x.Id == 2).ActiveValue;
                    if (Val != cur_active)
                    {
                        Set_TuningID(2, Val);
                    }
                }
                //Base clock 
                Val = (DataByte[217] << 8) | (DataByte[216]);
                // The 16-bit value from bytes 216 and 217 is multiplied by the negated byte 218.
                // For example 100 and 2 give -200, and a zero byte 218 always gives 0.
                Val = Val * (DataByte[218]*-1);
                if (TuningControls.Exists(x => x.Id == 0x22))
                {
                    cur_active = TuningControls.Find(x => x.Id == 0x22).ActiveValue;
                    if (Val != cur_active)
                    {
                        Set_TuningID(0x22, Val);
                    }
                }
                //Memory ratio
                Val = DataByte[219];
                // Bytes 219 to 222 are also applied as raw single bytes, with the same
                // compare-then-tune step.
                if (TuningControls.Find(x => x.Id == 0x2A) != null)
                {
                    cur_active = TuningControls.Find(x => x.Id == 0x2A).ActiveValue;
                    if (Val != cur_active)
                    {
                        Set_TuningID(0x2A, Val);
                    }
                }
                //GT Clock
                Val = DataByte[220];
                if (TuningControls.Find(x => x.Id == 0x2B) != null)
                {
                    cur_active = TuningControls.Find(x => x.Id == 0x2B).ActiveValue;
                    if (Val != cur_active)
                    {
                        Set_TuningID(0x2B, Val);
                    }
                }
                //CPU ring ratio 
                Val = DataByte[221];
                if (TuningControls.Find(x => x.Id == 0x60) != null)  
                {
                    cur_active = TuningControls.Find(x => x.Id == 0x60).ActiveValue;
                    if (Val != cur_active)
                    {
                        Set_TuningID(0x60, Val);
                    }
                }
                //GT render clock limit
                Val = DataByte[222];
                if (TuningControls.Find(x => x.Id == 0x61) != null)
                {
                    cur_active = TuningControls.Find(x => x.Id == 0x61).ActiveValue;
                    if (Val != cur_active)
                    {
                        Set_TuningID(0x61, Val);
                    }
                }
                //voltage guardband
                if (TuningControls.Find(x => x.Id == 0x40) != null)
                {
                    // Same text test as in GetCPUMemoryOC_status.
                    if (TuningControls.Find(x => x.Id == 0x40).ActiveValue.ToString() == "0") { mc_timingsOC = false; }
                    else
                    {
                        mc_timingsOC = true;
                    };
                }
                // warningOC here reflects only the byte-208 comparison above, not the checks in
                // GetCPUMemoryOC_status.
                if (warningOC || mc_timingsOC == true) { outlog.WriteEntry("Arg666^" + 3); }
            }
            catch
            {
                // Catches WMI failures, cast failures, out-of-range indexes and tuning errors
                // alike; nothing is logged for them.
                return;
            }
        }

        /// <summary>
        /// Looks up the control for ID and passes value to the library's Tune, returning its
        /// result. Find must return a control, so callers check that ID exists first. The value
        /// read from RequiresReboot is replaced by Tune's out argument and is not returned.
        /// </summary>
        private static bool Set_TuningID(uint ID, decimal value)
        {
            bool rebootRequired = TuningControls.Find(x => x.Id == ID).RequiresReboot;
            return tuningLibrary.Tune(ID, value, out rebootRequired);
        }
    }

    /// <summary>
    /// Wraps the tuning library instance, initializing it once per construction and exposing
    /// filtered control lists and single-control lookups.
    /// </summary>
    public class TuningInfo
    {
        private ITuningLibrary tuning;

        public TuningInfo()
        {
            this.tuning = TuningLibrary.Instance;
            this.tuning.Initialize();
        }

        /// <summary>
        /// Returns a new list holding only controls whose Enabled flag is set, in the library's
        /// order; an empty library list gives an empty result.
        /// </summary>
        public List<ClientTuningControl> GetAvailableControls()
        {
            if (this.tuning != null)
            {
                List<ClientTuningControl> availableControls = this.tuning.GetAvailableControls();
                List<ClientTuningControl> result = new List<ClientTuningControl>();
                foreach (var item in availableControls)
                {
                    if (item.Enabled)
                    {
                        result.Add(item);
                    }
                }
                return result;
            }

            return null;
        }

        /// <summary>
        /// Passes the id straight to the library, so the lookup includes controls that
        /// GetAvailableControls filters out.
        /// </summary>
        public ClientTuningControl GetClientTuningControl(uint controlId)
        {
            if (this.tuning != null)
            {
                return this.tuning.GetControl(controlId);
            }
            return null;
        }

        /// <summary>
        /// Unlike the two methods above, this one has no null check on the library.
        /// </summary>
        public bool Tune(uint id, decimal value, out bool rebootRequired)
        {
            
            return this.tuning.Tune(id, value, out rebootRequired);
        }
    }
}
