/*
 * Keyword strings for commands and their parameters, matching those of the Serial Vector Format
 * (SVF). They are static readonly rather than const, so they are not compile-time constants and
 * cannot be used as switch case labels. All members are static, yet the public constructor still
 * allows instances.
 */
namespace Intel.GALDETRO.Hardware.EEproms
{
    public sealed class Names
    {
        public static readonly string TCK = "TCK";
        public static readonly string ENDSTATE = "ENDSTATE";
        public static readonly string SEC = "SEC";
        public static readonly string STATE = "STATE";
        public static readonly string RUNTEST = "RUNTEST";
        public static readonly string ENDIR = "ENDIR";
        public static readonly string ENDDR = "ENDDR";
        public static readonly string TIR = "TIR";
        public static readonly string TDR = "TDR";
        public static readonly string HIR = "HIR";
        public static readonly string HDR = "HDR";
        public static readonly string SDR = "SDR";
        public static readonly string SIR = "SIR";
        public static readonly string TDI = "TDI";
        public static readonly string SMASK = "SMASK";
        public static readonly string TDO = "TDO";
        public static readonly string MASK = "MASK";


        // CONSTRUCTOR
        public Names()
        {
        }
    }
}
