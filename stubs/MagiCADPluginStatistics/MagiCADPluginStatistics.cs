// STAND-IN: the MagiCAD plug-in usage-statistics client, with only the members AHU_Model calls.
// It keeps the records it is given until FlushStatistics and sends nothing anywhere.
using System.Collections.Generic;

namespace MagiCADPluginStatistics
{
    public enum TelemetryServer
    {
        EU
    }

    public class PluginStats
    {
        public string ManufacturerName { get; set; }
        public string ManufacturerId { get; set; }
        public string Platform { get; set; }
        public string PlatformVersion { get; set; }
        public string PluginName { get; set; }
        public string PluginVersion { get; set; }
        public string ProductCode { get; set; }
        public string VariantCode { get; set; }
        public string Discipline { get; set; }
        public string ProductClass { get; set; }
        public string CustomClass { get; set; }
    }

    public class MagiCADPluginStatistics
    {
        private readonly List<PluginStats> records = new List<PluginStats>();

        public void InitializeStatistics(TelemetryServer server)
        {
            records.Clear();
        }

        public void AddInsertStatistics(PluginStats stats)
        {
            records.Add(stats);
        }

        /// <summary>
        /// The real client sends the records here; the stand-in has no server and drops them.
        /// </summary>
        public void FlushStatistics()
        {
            records.Clear();
        }
    }
}
