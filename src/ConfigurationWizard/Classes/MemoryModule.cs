/*
 * Holds the memory sizes, in MB, chosen for the User Console and its search service, next to the
 * machine's total and free memory. The machine values are read once, when an instance is built.
 */
using Microsoft.VisualBasic.Devices;

namespace SOLDERA.NormalizeBI.ConfigurationWizard.Classes
{
    /// <summary>Memory for the User Console and its search service, in MB, against the machine's.</summary>
    public class MemoryModule
    {
        public static int MinValue = 2048;
        public static int MinSearchValue = 1024;
        public static int SuggestMinValue = 4096;
        public static int SuggestSearchMinValue = 2048;
        public static string WarnMessage = "";

        public MemoryModule()
        {
            ComputerInfo info = new ComputerInfo();
            // Bytes become MB by dividing by 1048576 (1024 × 1024), so 17179869184 bytes of RAM
            // gives 16384.
            PhysicalMemorySize = (int)(info.TotalPhysicalMemory / 1048576);
            AvailableSize = (int)(info.AvailablePhysicalMemory / 1048576);
            MemorySize = SuggestMinValue;
            SearchMemorySize = SuggestSearchMinValue;
        }

        public int PhysicalMemorySize { get; set; }
        public int AvailableSize { get; set; }
        public int MemorySize { get; set; }
        public int SearchMemorySize { get; set; }
    }
}
