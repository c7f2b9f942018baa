// Replacement for the maker's SOLDERALog library (not to be had here): its two named log4net loggers.
using log4net;

namespace SOLDERALog
{
    public static class SOLDERALogger
    {
        public static readonly ILog SETUP = LogManager.GetLogger("SETUP");
        public static readonly ILog DEFAULT = LogManager.GetLogger("DEFAULT");
    }
}
