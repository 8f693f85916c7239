/*
 * Flash is the singleton applet for reading, writing, erasing, locking and configuring the
 * target's flash. Each public operation traces its start, packs typed values into fixed argument
 * slots through a private Args subclass, calls Execute and traces the outcome. Load must be called
 * first, and again after another applet has been loaded. Init reports the memory size, the address
 * and size of the applet's buffer and the lock layout. Read and Write take a buffer address and
 * size, plus an offset into memory.
 */
using System;

namespace DorreTor
{
    public sealed class Flash : Applet
    {
        public enum GPNVMAction
        {
            DEACTIVATE = 0,
            ACTIVATE = 1
        }
        /// <summary>
        /// The constructor is private and the static constructor creates the only instance, exposed
        /// as Flash.Applet.
        /// </summary>
        private Flash()
        {
            Name = "Flash";

            functions.Add(new Func(Cmd.APPLET_CMD_INIT));
            functions.Add(new Func(Cmd.APPLET_CMD_WRITE));
            functions.Add(new Func(Cmd.APPLET_CMD_READ));
            // Full erase gets 5000 instead of the 1000 default, since the wait for completion
            // lasts longer.
            functions.Add(new Func(Cmd.APPLET_CMD_FULL_ERASE, 5000));
            functions.Add(new Func(Cmd.APPLET_CMD_LOCK));
            functions.Add(new Func(Cmd.APPLET_CMD_UNLOCK));
            functions.Add(new Func(Cmd.APPLET_CMD_GPNVM));
            functions.Add(new Func(Cmd.APPLET_CMD_READ_UNIQUE_ID));
        }

        public static Flash Applet { get; }

        static Flash()
        {
            Applet = new Flash();
        }

        public Status Load()
        {
            // Passes the embedded flash applet image to the base Load.
            return Load(Properties.Resources.applet_flash_samv7_2_16);
        }

        public Status FullErase()
        {
            Trace.Info("FULL ERASE");

            Status status = Execute(Cmd.APPLET_CMD_FULL_ERASE, null, null);

            Trace.Info("Full Erase " + ((status == Status.APPLET_SUCCESS) ? "achieved" : "failed"));

            return status;
        }


        /// <summary>
        /// The action goes in word 0 (0 deactivates, 1 activates) and bitsOfNVM goes unchanged in
        /// word 1; no output words are read.
        /// </summary>
        public Status GPNVM(GPNVMAction action, uint bitsOfNVM)
        {
            string type = "GPNVM " + action;

            Trace.Info(type);

            GPNVMInputArgs inArgs = new GPNVMInputArgs { Action = action, BitsOfNVM = bitsOfNVM };

            Status status = Execute(Cmd.APPLET_CMD_GPNVM, inArgs, null);

            Trace.Info(type + " " + ((status == Status.APPLET_SUCCESS) ? "achieved" : "failed"));

            return status;
        }

        /// <summary>
        /// The outputs are copied even when the status is not success. If the applet never reached
        /// the read-back, they are the zeros of a fresh InitOutputArgs, and memoryInfo reports 0
        /// for both fields.
        /// </summary>
        public Status Init(ComType comType, TraceLevel traceLevel, uint bank, out uint memorySize, out uint bufferAddress, out int bufferSize, out MemoryInfo memoryInfo)
        {
            Trace.Info("INIT");

            InitInputArgs inArgs = new InitInputArgs { ComType = comType, TraceLevel = traceLevel, Bank = bank };
            InitOutputArgs outArgs = new InitOutputArgs();
            
            Status status = Execute(Cmd.APPLET_CMD_INIT, inArgs, outArgs);

            memoryInfo = outArgs.MemoryInfo;
            memorySize = outArgs.MemorySize;
            bufferAddress = outArgs.BufferAddress;
            bufferSize = outArgs.BufferSize;

            Trace.Info("Init " + ((status == Status.APPLET_SUCCESS) ? "achieved" : "failed"));

            return status;
        }

        public Status Lock(int region)
        {
            Trace.Info("LOCK region " + region);

            LockInputArgs inArgs = new LockInputArgs { Region = region };

            Status status = Execute(Cmd.APPLET_CMD_LOCK, inArgs, null);

            Trace.Info("Lock " + ((status == Status.APPLET_SUCCESS) ? "achieved" : "failed"));

            return status;
        }

        public Status Read(uint bufferAddress, int bufferSize, int memoryOffset, out int bytesRead)
        {
            Trace.Info("READ at offset: 0x" + memoryOffset.ToString("X8") + " buffer at : 0x" + bufferAddress.ToString("X8") + " of: 0x" + bufferSize.ToString("X") + " Bytes");


            ReadInputArgs inArgs = new ReadInputArgs { BufferAddress = bufferAddress, BufferSize = bufferSize, MemoryOffset = memoryOffset };
            ReadOutputArgs outArgs = new ReadOutputArgs();

            Status status = Execute(Cmd.APPLET_CMD_READ, inArgs, outArgs);

            // Unlike Init, the output is replaced with 0 on any failure, so callers can add
            // bytesRead without checking the status first.
            if (status == Status.APPLET_SUCCESS)
            {
                bytesRead = outArgs.BytesRead;
                Trace.Info("Read achieved");
            }
            else
            {
                bytesRead = 0;
                Trace.Info("Read failed");
            }

            return status;
        }

        /// <summary>
        /// Sends only a buffer address and reads no output words, so the result is just the status.
        /// </summary>
        public Status ReadUniqueID(uint bufferAddr)
        {
            Trace.Info("READ UNIQUE ID");

            ReadUniqueIDInputArgs inArgs = new ReadUniqueIDInputArgs { BufferAddr = bufferAddr };

            Status status = Execute(Cmd.APPLET_CMD_READ_UNIQUE_ID, inArgs, null);

            Trace.Info("Read Unique ID " + ((status == Status.APPLET_SUCCESS) ? "achieved" : "failed"));

            return status;
        }

        public Status Unlock(int region)
        {
            Trace.Info("UNLOCK region " + region);

            UnlockInputArgs inArgs = new UnlockInputArgs { Region = region };

            Status status = Execute(Cmd.APPLET_CMD_UNLOCK, inArgs, null);

            Trace.Info("Unlock " + ((status == Status.APPLET_SUCCESS) ? "achieved" : "failed"));

            return status;
        }

        public Status Write(uint bufferAddress, int bufferSize, int memoryOffset, out int bytesWritten)
        {
            Trace.Info("WRITE at offset: 0x" + memoryOffset.ToString("X8") + " buffer at : 0x" + bufferAddress.ToString("X8") + " of: 0x" + bufferSize.ToString("X") + " Bytes");


            WriteInputArgs inArgs = new WriteInputArgs { BufferAddress = bufferAddress, BufferSize = bufferSize, MemoryOffset = memoryOffset };
            WriteOutputArgs outArgs = new WriteOutputArgs();

            Status status = Execute(Cmd.APPLET_CMD_WRITE, inArgs, outArgs);

            if (status == Status.APPLET_SUCCESS)
            {
                bytesWritten = outArgs.BytesWritten;
                Trace.Info("Write achieved");
            }
            else
            {
                bytesWritten = 0;
                Trace.Info("Write failed");
            }

            return status;
        }

        private class GPNVMInputArgs : Args
        {
            public GPNVMInputArgs()
                : base(2)
            { }

            /// <summary>
            /// Each setter writes one fixed slot; an unset property leaves its slot at 0.
            /// </summary>
            public GPNVMAction Action { set { this[0] = (uint)value; } }

            public uint BitsOfNVM { set { this[1] = value; } }
        }

        private class InitInputArgs : Args
        {
            public InitInputArgs()
                : base(3)
            { }

            public ComType ComType { set { this[0] = (uint)value; } }

            public TraceLevel TraceLevel { set { this[1] = (uint)value; } }

            public uint Bank { set { this[2] = value; } }
        }

        private class InitOutputArgs : Args
        {
            public InitOutputArgs()
                : base(4)
            { }

            public uint MemorySize { get { return this[0]; } }

            public uint BufferAddress { get { return this[1]; } }

            /// <summary>
            /// The word is cast to int, so a value above int.MaxValue becomes negative.
            /// </summary>
            public int BufferSize { get { return (int)this[2]; } }

            /// <summary>
            /// Word 3 is split into two 16-bit halves through BitConverter in machine byte order.
            /// On a little-endian host, 0x00802000 gives LockRegionSize 0x2000 and NumbersLockBits
            /// 0x0080. A new MemoryInfo is built on each read.
            /// </summary>
            public MemoryInfo MemoryInfo { get { return new MemoryInfo(BitConverter.ToUInt16(BitConverter.GetBytes(this[3]), 0), BitConverter.ToUInt16(BitConverter.GetBytes(this[3]), 2)); } }
        }

        private class LockInputArgs : Args
        {
            public LockInputArgs()
                : base(1)
            { }

            /// <summary>
            /// A negative region wraps when cast, so -1 is sent as 0xFFFFFFFF.
            /// </summary>
            public int Region { set { this[0] = (uint)value; } }
        }

        private class ReadInputArgs : Args
        {
            public ReadInputArgs()
                : base(3)
            { }

            public uint BufferAddress { set { this[0] = value; } }

            /// <summary>
            /// Word order for read requests is buffer address, size, then memory offset; negative
            /// ints wrap to large unsigned words.
            /// </summary>
            public int BufferSize { set { this[1] = (uint)value; } }

            public int MemoryOffset { set { this[2] = (uint)value; } }
        }

        private class ReadOutputArgs : Args
        {
            public ReadOutputArgs()
                : base(1)
            { }

            public int BytesRead { get { return (int)this[0]; } }
        }
        private class ReadUniqueIDInputArgs : Args
        {
            public ReadUniqueIDInputArgs()
                : base(1)
            { }

            public uint BufferAddr { set { this[0] = value; } }

        }
        private class UnlockInputArgs : Args
        {
            public UnlockInputArgs()
                : base(1)
            { }

            public int Region { set { this[0] = (uint)value; } }
        }

        /// <summary>
        /// Same three-word layout as ReadInputArgs.
        /// </summary>
        private class WriteInputArgs : Args
        {
            public WriteInputArgs()
                : base(3)
            { }

            public uint BufferAddress { set { this[0] = value; } }

            public int BufferSize { set { this[1] = (uint)value; } }

            public int MemoryOffset { set { this[2] = (uint)value; } }
        }

        private class WriteOutputArgs : Args
        {
            public WriteOutputArgs()
                : base(1)
            { }

            public int BytesWritten { get { return (int)this[0]; } }
        }

        /// <summary>
        /// Can be created only inside the assembly, from the INIT output word.
        /// </summary>
        public class MemoryInfo
        {
            private MemoryInfo()
            { }

            internal MemoryInfo(ushort lockRegionSize, ushort numbersLockBits)
            {
                LockRegionSize = lockRegionSize;
                NumbersLockBits = numbersLockBits;
            }

            public ushort LockRegionSize { get; }

            public ushort NumbersLockBits { get; }
        }
    }
}
