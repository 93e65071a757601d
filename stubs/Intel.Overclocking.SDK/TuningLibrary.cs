// Stand-in for Intel's XTU tuning library, the XTU service and the processor behind them.
// The controls live in controls.txt in the working directory, one a line:
// hex id, default value, active value, enabled, requires reboot (numbers in the invariant culture).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Intel.Overclocking.SDK.Tuning
{
    public class ClientTuningControl
    {
        public uint Id { get; set; }
        public decimal DefaultValue { get; set; }
        public decimal ActiveValue { get; set; }
        public bool Enabled { get; set; }
        public bool RequiresReboot { get; set; }
    }

    public interface ITuningLibrary
    {
        void Initialize();
        List<ClientTuningControl> GetAvailableControls();
        ClientTuningControl GetControl(uint controlId);
        bool Tune(uint id, decimal value, out bool rebootRequired);
    }

    public class TuningLibrary : ITuningLibrary
    {
        public static ITuningLibrary Instance { get; } = new TuningLibrary();

        private string file;
        private List<ClientTuningControl> controls = new List<ClientTuningControl>();

        public void Initialize()
        {
            file = Path.GetFullPath("controls.txt");
            controls = File.ReadAllLines(file).Where(line => line.Trim().Length > 0).Select(line =>
            {
                string[] f = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                return new ClientTuningControl
                {
                    Id = Convert.ToUInt32(f[0], 16),
                    DefaultValue = decimal.Parse(f[1], CultureInfo.InvariantCulture),
                    ActiveValue = decimal.Parse(f[2], CultureInfo.InvariantCulture),
                    Enabled = bool.Parse(f[3]),
                    RequiresReboot = bool.Parse(f[4])
                };
            }).ToList();
        }

        public List<ClientTuningControl> GetAvailableControls()
        {
            return new List<ClientTuningControl>(controls);
        }

        public ClientTuningControl GetControl(uint controlId)
        {
            return controls.Find(c => c.Id == controlId);
        }

        public bool Tune(uint id, decimal value, out bool rebootRequired)
        {
            ClientTuningControl control = GetControl(id);
            rebootRequired = control != null && control.RequiresReboot;
            if (control == null) { return false; }
            control.ActiveValue = value;
            File.WriteAllLines(file, controls.Select(c => string.Format(CultureInfo.InvariantCulture,
                "0x{0:X} {1} {2} {3} {4}", c.Id, c.DefaultValue, c.ActiveValue, c.Enabled, c.RequiresReboot)));
            return true;
        }
    }
}
