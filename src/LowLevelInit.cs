/*
 * LowLevelInit is the singleton applet for low-level target setup, with INIT as its only command.
 * Load puts its embedded image on the target. Init then sends five words (link type, trace level,
 * clock mode, crystal frequency and external clock) and returns only the applet's status.
 */
using System;

namespace DorreTor
{
    public sealed class LowLevelInit : Applet
    {
        public enum InitMode
        {
            /// <summary>
            /// The numeric value of the chosen mode is sent as argument word 2.
            /// </summary>
            EK_MODE = 0,
            USER_DEFINED_CRYSTAL = 1,
            BYASS_MODE = 2,
        }
        private LowLevelInit()
        {
            Name = "LowLevelInit";

            // Any other command passed to Execute is rejected as unsupported.
            functions.Add(new Func(Cmd.APPLET_CMD_INIT));
        }

        public static LowLevelInit Applet { get; }

        static LowLevelInit()
        {
            Applet = new LowLevelInit();
        }

        public Status Load()
        {
            return Load(Properties.Resources.applet_lowlevelinit_samv7_2_16);
        }

        public Status Init(ComType comType, TraceLevel traceLevel, InitMode mode, uint crystalFreq, uint extClk)
        {
            Trace.Info("INIT");

            InitInputArgs inArgs = new InitInputArgs { ComType = comType, TraceLevel = traceLevel , Mode = mode, CrystalFreq = crystalFreq, ExtClk = extClk};

            // No output is read back; success is judged only from the status word.
            Status status = Execute(Cmd.APPLET_CMD_INIT, inArgs, null);
            
            Trace.Info("Init " + ((status == Status.APPLET_SUCCESS) ? "achieved" : "failed"));

            return status;
        }

        private class InitInputArgs : Args
        {
            /// <summary>
            /// Five slots map to ARGV0 to ARGV4, in the order of the properties below.
            /// </summary>
            public InitInputArgs()
                : base(5)
            { }

            public ComType ComType { set { this[0] = (uint)value; } }

            public TraceLevel TraceLevel { set { this[1] = (uint)value; } }

            public InitMode Mode { set { this[2] = (uint)value; } }

            /// <summary>
            /// Both clock values are sent unchanged, with no range check on the host side.
            /// </summary>
            public uint CrystalFreq  { set { this[3] = value; } }

            public uint ExtClk { set { this[4] = value; } }
        }
    }
}
