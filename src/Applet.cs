/*
 * Runs small programs ("applets") on the target through AT91Boot, with host and applet exchanging
 * data through 32-bit words in a fixed mailbox. Load writes an applet image to APPLET_ADDR and
 * makes that instance the single loaded applet. Execute must come after Load: it writes the
 * command word, writes any input words, starts the applet and polls until it finishes, then reads
 * the status word and any output words. Subclasses list the commands they accept, with a timeout
 * for each, in functions, and define Args subclasses that map typed values onto argument slots.
 */
using System;
using System.Collections.Generic;

namespace DorreTor
{
    public abstract class Applet
    {
        public const string APPLETS_VERSION = "2.16";
        /// <summary>
        /// Load writes the image at this address and Run starts execution here.
        /// </summary>
        public const uint APPLET_ADDR = 0x20401000;
        public const uint APPLET_MAILBOX_ADDR = 0x20401040;
        /// <summary>
        /// The mailbox begins with the command word, followed by the status word and then the
        /// argument words, each 4 bytes apart.
        /// </summary>
        public const uint APPLET_CMD_ADDR = 0x20401040;
        public const uint APPLET_STATUS_ADDR = 0x20401044;
        public const uint APPLET_ARGV0_ADDR = 0x20401048;
        public const uint APPLET_ARGV1_ADDR = 0x2040104C;
        public const uint APPLET_ARGV2_ADDR = 0x20401050;
        public const uint APPLET_ARGV3_ADDR = 0x20401054;
        public const uint APPLET_ARGV4_ADDR = 0x20401058;
        public const uint APPLET_ARGV5_ADDR = 0x2040105C;
        /// <summary>
        /// Caps argument slots; 30 words run from 0x20401048 to 0x204010BC.
        /// </summary>
        public const int APPLET_MAX_ARGS = 30;

        public enum Cmd
        {
            APPLET_CMD_INIT = 0,
            APPLET_CMD_FULL_ERASE = 1,
            APPLET_CMD_WRITE = 2,
            APPLET_CMD_READ = 3,
            APPLET_CMD_LOCK = 4,
            APPLET_CMD_UNLOCK = 5,
            APPLET_CMD_GPNVM = 6,
            APPLET_CMD_SECURITY = 7,
            APPLET_CMD_BUFFER_ERASE = 8,
            APPLET_CMD_BINARY_PAGE = 9,
            APPLET_CMD_LIST_BAD_BLOCKS = 16,
            APPLET_CMD_TAG_BLOCK = 17,
            APPLET_CMD_READ_UNIQUE_ID = 18,
            APPLET_CMD_ERASE_BLOCKS = 19,
            APPLET_CMD_BATCH_ERASE = 20,
            APPLET_CMD_EXECUTE_QSPI = 25,
        }

        public enum Status
        {
            APPLET_SUCCESS = 0,
            APPLET_DEV_UNKNOWN = 1,
            APPLET_WRITE_FAIL = 2,
            APPLET_READ_FAIL = 3,
            APPLET_PROTECT_FAIL = 4,
            APPLET_UNPROTECT_FAIL = 5,
            APPLET_ERASE_FAIL = 6,
            APPLET_NO_DEV = 7,
            APPLET_ALIGN_ERROR = 8,
            APPLET_BAD_BLOCK = 9,
            APPLET_FAIL = 15,
        }

        public enum ComType
        {
            USB_COM_TYPE = 0,
            DBGU_COM_TYPE = 1,
            JTAG_COM_TYPE = 2,
        }
        public enum TraceLevel
        {
            TRACE_LEVEL_NO_TRACE = 0,
            TRACE_LEVEL_FATAL = 1,
            TRACE_LEVEL_ERROR = 2,
            TRACE_LEVEL_WARNING = 3,
            TRACE_LEVEL_INFO = 4,
            TRACE_LEVEL_DEBUG = 5,
        }

        /// <summary>
        /// Shared by every subclass, so only one applet is resident at a time; loading another
        /// makes Execute on the earlier instance return APPLET_FAIL until that instance is loaded
        /// again.
        /// </summary>
        private static Applet loaded;

        /// <summary>
        /// Last command written by SetCommand; Run uses it to find the timeout and to know which
        /// completion value to wait for.
        /// </summary>
        private Cmd command;

        protected List<Func> functions;

        protected Applet()
        {
            functions = new List<Func>();

            // Trace is static and shared by all applets, so the prefix names whichever applet's
            // constructor ran last.
            Trace.Format = s => "[Applet." + Name + "] " + s;
        }

        public string Name { get; protected set; }

        public string Version
        {
            get { return APPLETS_VERSION; }
        }

        /// <summary>
        /// If the write fails, loaded is left as it was.
        /// </summary>
        public Status Load(byte[] applet)
        {
            Trace.Info("LOAD");

            if (AT91Boot.WriteData(APPLET_ADDR, applet) != AT91Boot.ErrCode.AT91C_BOOT_OK)
            {
                Trace.Error("   Can't write applet!");
                Trace.Info("Load failed");
                return Status.APPLET_FAIL;
            }

            loaded = this;
            command = Cmd.APPLET_CMD_INIT;

            Trace.Info("Load achieved");

            return Status.APPLET_SUCCESS;
        }

        /// <summary>
        /// Each step runs only if the previous ones succeeded. A null input skips writing arguments
        /// and a null output skips reading them back. The result is the applet's own status from
        /// Run, or APPLET_FAIL on a link error or an unsupported command.
        /// </summary>
        protected Status Execute(Cmd command, Args input, Args output)
        {
            Trace.Debug("   Execute(" + command + ")");

            if (this != loaded)
            {
                Trace.Error("   Applet not loaded");
                return Status.APPLET_FAIL;
            }

            Status status;

            status = SetCommand(command);

            if (status == Status.APPLET_SUCCESS && input != null)
            {
                status = SetArgs(input);
            }

            if (status == Status.APPLET_SUCCESS)
            {
                status = Run();
            }

            if (status == Status.APPLET_SUCCESS && output != null)
            {
                status = GetArgs(output);
            }

            Trace.Debug("   End of Applet " + command + "." + status);

            return status;
        }

        private Status SetCommand(Cmd command)
        {
            // Rejects a command the subclass did not register before anything is written to the
            // target.
            if (!functions.Exists(f => f.Command == command))
            {
                Trace.Error("Unsupported command");
                return Status.APPLET_FAIL;
            }

            if (AT91Boot.WriteInt(APPLET_CMD_ADDR, (uint)command) != AT91Boot.ErrCode.AT91C_BOOT_OK)
            {
                Trace.Error("Can't write command");
                return Status.APPLET_FAIL;
            }

            this.command = command;

            return Status.APPLET_SUCCESS;
        }

        private Status SetArgs(Args args)
        {
            // Word i goes to Args.Address(i); if one write fails, the words before it have already
            // been written.
            for (int i = 0; i < args.Count; i++)
            {
                if (AT91Boot.WriteInt(Args.Address(i), args[i]) != AT91Boot.ErrCode.AT91C_BOOT_OK)
                {
                    Trace.Error("Can't write args");
                    return Status.APPLET_FAIL;
                }
            }

            return Status.APPLET_SUCCESS;
        }

        private Status GetArgs(Args args)
        {
            uint val;

            for (int i = 0; i < args.Count; i++)
            {
                if (AT91Boot.ReadInt(Args.Address(i), out val) != AT91Boot.ErrCode.AT91C_BOOT_OK)
                {
                    Trace.Error("Can't read args");
                    return Status.APPLET_FAIL;
                }

                args[i] = val;
            }

            return Status.APPLET_SUCCESS;
        }

        private Status Run()
        {
            uint tmp;
            AT91Boot.ErrCode ec;

            if ((ec = AT91Boot.Go(APPLET_ADDR)) != AT91Boot.ErrCode.AT91C_BOOT_OK)
            {
                Trace.Error("Error Running the applet");
                return Status.APPLET_FAIL;
            }

            // Find cannot return null here, because SetCommand already checked that the command
            // exists.
            AT91Boot.ResponseTimeout = functions.Find(f => f.Command == command).Timeout;

            // The applet signals completion by writing the bitwise complement of the command into
            // the command word; for WRITE (2) the loop waits for 0xFFFFFFFD. The loop ends only on
            // that value or on a read error.
            do
            {
                ec = AT91Boot.ReadInt(APPLET_CMD_ADDR, out tmp);
            } while (ec == AT91Boot.ErrCode.AT91C_BOOT_OK && tmp != ~(uint)command);

            if (ec != AT91Boot.ErrCode.AT91C_BOOT_OK)
            {
                Trace.Error("Error polling the end of applet execution");
                return Status.APPLET_FAIL;
            }

            if ((ec = AT91Boot.ReadInt(APPLET_STATUS_ADDR, out tmp)) != AT91Boot.ErrCode.AT91C_BOOT_OK)
            {
                Trace.Error("Error reading the applet status");
                return Status.APPLET_FAIL;
            }

            // The status word is cast directly, so a value with no Status member stays as its raw
            // number.
            return (Status)tmp;
        }

        // Args array
        public abstract class Args
        {
            private uint[] args;

            protected Args(int n)
            {
                // Requests above APPLET_MAX_ARGS are cut to 30 slots; a negative n makes the array
                // allocation throw.
                args = new uint[n > APPLET_MAX_ARGS ? APPLET_MAX_ARGS : n];
            }

            internal static uint Address(int i)
            {
                // Slot i is 4*i bytes past ARGV0; for example, i = 2 gives 0x20401050, which is
                // APPLET_ARGV2_ADDR.
                return APPLET_ARGV0_ADDR + (uint)(sizeof(uint) * i);
            }

            protected internal int Count
            {
                get { return args.Length; }
            }

            protected internal uint this[int i]
            {
                get { return args[i]; }
                set { args[i] = value; }
            }
        }

        // Functions
        public class Func
        {
            public const int DEFAULT_TIMEOUT = 1000;

            private Func()
            {
            }

            public Func(Cmd command)
            {
                Command = command;
                Timeout = DEFAULT_TIMEOUT;
            }

            public Func(Cmd command, int timeout)
            {
                Command = command;
                Timeout = timeout;
            }

            public Cmd Command { get; }

            public int Timeout { get; }
        }

        public static Trace Trace = new Trace();

    }
}
