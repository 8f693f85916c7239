#!/usr/bin/env python3
"""Stand-in for a Dalnelix unit, a board with a SAMV7 chip, for the firmware upgrade tool.

Running its firmware the unit is a removable drive: the folder DIR/drive, registered for the
WMI stand-in (stubs/System.Management) as a Win32_LogicalDisk with DriveType 2 and VolumeName
DALNELIX. When an ERASE file appears on it, it erases its flash, drops the drive and starts the
chip's SAM-BA boot loader on a pty pair (socat), registered as a Win32_SerialPort with VID_03EB
and PID_6124 whose DeviceID is the program's end, DIR/port. The boot loader answers the monitor
commands (N# V# T#, w/W h/H o/O, S, R, G) over a memory model: the chip ID register, SRAM with
the applet and its mailbox, 2 MiB of flash at 0x00400000 in 8 KiB lock regions, the GPNVM bits
and a unique ID. G at the applet's address carries out the mailbox command, as the flash applet
would; the applet images themselves are not read. A processor reset with the boot-from-flash bit
set boots the firmware: the port goes and the drive comes back.

The flash is kept in DIR/flash.bin; DIR/state holds Mode, GPNVM, Locked, Resets and UniqueID,
one Property=Value a line. SIGTERM or SIGINT ends it.
"""
import argparse
import os
import select
import signal
import struct
import subprocess
import sys
import tempfile
import time
import tty

FLASH_ADDR = 0x00400000
FLASH_SIZE = 2 * 1024 * 1024
LOCK_REGION_SIZE = 8 * 1024
LOCK_REGIONS = FLASH_SIZE // LOCK_REGION_SIZE
GPNVM_BITS = 9
BOOT_FROM_FLASH = 1 << 1
SRAM_ADDR = 0x20400000
SRAM_SIZE = 384 * 1024
CHIP_ID_ADDR = 0x400E0940
RSTC_CR_ADDR = 0x400E1800
RSTC_KEY = 0xA5
PROCRST = 0x01
APPLET_ADDR = 0x20401000
MAILBOX_ADDR = APPLET_ADDR + 0x40  # command, status, then the arguments
BUFFER_ADDR = 0x20410000
BUFFER_SIZE = 4096
CHIP_ID_REV_A = 0xA1120C00

# Applet commands and statuses
INIT, FULL_ERASE, WRITE, READ, LOCK, UNLOCK, GPNVM, READ_UNIQUE_ID = 0, 1, 2, 3, 4, 5, 6, 18
SUCCESS, WRITE_FAIL, READ_FAIL, PROTECT_FAIL, UNPROTECT_FAIL, ERASE_FAIL, FAIL = 0, 2, 3, 4, 5, 6, 15


def write_file(path, data):
    """Writes a file whole, so that a reader never sees it half written."""
    temporary = os.path.join(os.path.dirname(path), "." + os.path.basename(path))
    with open(temporary, "wb") as f:
        f.write(data)
    os.replace(temporary, path)


def register(wmi_class, name, properties):
    """Writes (or, with no properties, removes) an instance for the WMI stand-in."""
    folder = os.path.join(tempfile.gettempdir(), "wmi", wmi_class)
    os.makedirs(folder, exist_ok=True)
    path = os.path.join(folder, name)
    if properties is None:
        if os.path.exists(path):
            os.remove(path)
        return
    write_file(path, "".join("%s=%s\n" % item for item in properties.items()).encode())


class Unit:
    def __init__(self, folder, chip_id):
        self.folder = os.path.abspath(folder)
        self.name = self.folder.strip("/").replace("/", "_")
        self.drive = os.path.join(self.folder, "drive")
        self.port = os.path.join(self.folder, "port")
        self.chip_id = chip_id
        os.makedirs(self.drive, exist_ok=True)
        flash_file = os.path.join(self.folder, "flash.bin")
        if os.path.exists(flash_file):
            with open(flash_file, "rb") as f:
                self.flash = bytearray(f.read())
        else:
            self.flash = bytearray(b"\xff" * FLASH_SIZE)
        self.sram = bytearray(SRAM_SIZE)
        self.locked = set()
        self.gpnvm = 0
        self.resets = 0
        self.unique_id = os.urandom(16)
        self.mode = None
        self.socat = None
        self.fd = None
        self.pending = b""

    # State kept for the tests and for a look by hand

    def save(self):
        write_file(os.path.join(self.folder, "flash.bin"), self.flash)
        self.save_state()

    def save_state(self):
        write_file(os.path.join(self.folder, "state"), (
            "Mode=%s\nGPNVM=%d\nLocked=%s\nResets=%d\nUniqueID=%s\n" % (
                self.mode, self.gpnvm, ",".join(str(r) for r in sorted(self.locked)),
                self.resets, self.unique_id.hex().upper())).encode())

    # Running the firmware: a removable drive

    def start_drive(self):
        self.stop_boot_loader()
        self.mode = "drive"
        register("Win32_LogicalDisk", self.name, {
            "DeviceID": self.drive, "DriveType": 2, "VolumeName": "DALNELIX", "Description": "Removable Disk"})
        self.save_state()

    def erase_file_written(self):
        erase = os.path.join(self.drive, "ERASE")
        if not os.path.exists(erase):
            return False
        os.remove(erase)
        return True

    # The SAM-BA boot loader on a pty pair

    def erase(self):
        self.flash[:] = b"\xff" * FLASH_SIZE
        self.locked.clear()
        self.gpnvm = 0

    def start_boot_loader(self):
        register("Win32_LogicalDisk", self.name, None)
        device_end = os.path.join(self.folder, "device")
        for link in (self.port, device_end):
            if os.path.lexists(link):
                os.remove(link)
        self.socat = subprocess.Popen(["socat", "PTY,link=%s,raw,echo=0" % self.port,
                                       "PTY,link=%s,raw,echo=0" % device_end])
        while not (os.path.exists(self.port) and os.path.exists(device_end)):
            time.sleep(0.05)
        self.fd = os.open(device_end, os.O_RDWR | os.O_NOCTTY)
        tty.setraw(self.fd)
        self.pending = b""
        self.mode = "bootloader"
        register("Win32_SerialPort", self.name, {
            "DeviceID": self.port, "PNPDeviceID": "USB\\VID_03EB&PID_6124\\" + self.name,
            "Description": "AT91 USB to Serial Converter"})
        self.save()

    def stop_boot_loader(self):
        register("Win32_SerialPort", self.name, None)
        if self.fd is not None:
            os.close(self.fd)
            self.fd = None
        if self.socat is not None:
            self.socat.terminate()
            self.socat.wait()
            self.socat = None

    def reply(self, data):
        os.write(self.fd, data)

    def serve(self, data):
        """Carries out every whole command in what has arrived."""
        self.pending += data
        while self.fd is not None:
            end = self.pending.find(b"#")
            if end < 0:
                return
            command = self.pending[:end].decode("ascii", "replace").strip()
            rest = self.pending[end + 1:]
            if not command:
                self.pending = rest
                continue
            letter, fields = command[0], [int(x, 16) for x in command[1:].split(",") if x]
            if letter == "S":
                address, size = fields
                if len(rest) < size:
                    return
                self.write(address, rest[:size])
                rest = rest[size:]
            self.pending = rest
            self.execute(letter, fields)

    def execute(self, letter, fields):
        sizes = {"w": 4, "W": 4, "h": 2, "H": 2, "o": 1, "O": 1}
        if letter == "N":
            self.reply(b"\n\r")
        elif letter == "T":
            self.reply(b"\n\r>")
        elif letter == "V":
            self.reply(b"v1.1 Dalnelix stand-in\n\r")
        elif letter in "who":
            self.reply(self.read(fields[0], sizes[letter]))
        elif letter in "WHO":
            self.write(fields[0], fields[1].to_bytes(sizes[letter], "little"))
        elif letter == "R":
            self.reply(self.read(fields[0], fields[1]))
        elif letter == "G" and fields[0] == APPLET_ADDR:
            self.run_applet()

    # The memory model

    def read(self, address, size):
        if SRAM_ADDR <= address and address + size <= SRAM_ADDR + SRAM_SIZE:
            return bytes(self.sram[address - SRAM_ADDR:address - SRAM_ADDR + size])
        if FLASH_ADDR <= address and address + size <= FLASH_ADDR + FLASH_SIZE:
            return bytes(self.flash[address - FLASH_ADDR:address - FLASH_ADDR + size])
        if address == CHIP_ID_ADDR:
            return self.chip_id.to_bytes(4, "little")[:size]
        return bytes(size)

    def write(self, address, data):
        if SRAM_ADDR <= address and address + len(data) <= SRAM_ADDR + SRAM_SIZE:
            self.sram[address - SRAM_ADDR:address - SRAM_ADDR + len(data)] = data
        elif address == RSTC_CR_ADDR and len(data) == 4:
            value = int.from_bytes(data, "little")
            if value >> 24 == RSTC_KEY and value & PROCRST:
                self.processor_reset()

    def processor_reset(self):
        self.resets += 1
        self.save()
        if self.gpnvm & BOOT_FROM_FLASH:
            self.start_drive()

    # The flash applet's mailbox commands

    def run_applet(self):
        offset = MAILBOX_ADDR - SRAM_ADDR
        command = struct.unpack_from("<I", self.sram, offset)[0]
        args = list(struct.unpack_from("<5I", self.sram, offset + 8))
        status, out = self.applet(command, args)
        struct.pack_into("<%dI" % len(out), self.sram, offset + 8, *out)
        struct.pack_into("<II", self.sram, offset, ~command & 0xFFFFFFFF, status)
        self.save_state()

    def regions(self, offset, size):
        return set(range(offset // LOCK_REGION_SIZE, (offset + size - 1) // LOCK_REGION_SIZE + 1))

    def applet(self, command, args):
        if command == INIT:
            return SUCCESS, [FLASH_SIZE, BUFFER_ADDR, BUFFER_SIZE, LOCK_REGION_SIZE | LOCK_REGIONS << 16]
        if command == FULL_ERASE:
            if self.locked:
                return ERASE_FAIL, []
            self.flash[:] = b"\xff" * FLASH_SIZE
            return SUCCESS, []
        if command in (WRITE, READ):
            buffer, size, offset = args[:3]
            if offset + size > FLASH_SIZE or not (
                    SRAM_ADDR <= buffer and buffer + size <= SRAM_ADDR + SRAM_SIZE):
                return (WRITE_FAIL if command == WRITE else READ_FAIL), []
            start = buffer - SRAM_ADDR
            if command == READ:
                self.sram[start:start + size] = self.flash[offset:offset + size]
                return SUCCESS, [size]
            if self.regions(offset, size) & self.locked:
                return WRITE_FAIL, []
            self.flash[offset:offset + size] = self.sram[start:start + size]
            return SUCCESS, [size]
        if command in (LOCK, UNLOCK):
            if args[0] >= LOCK_REGIONS:
                return (PROTECT_FAIL if command == LOCK else UNPROTECT_FAIL), []
            (self.locked.add if command == LOCK else self.locked.discard)(args[0])
            return SUCCESS, []
        if command == GPNVM:
            action, bit = args[:2]
            if bit >= GPNVM_BITS:
                return FAIL, []
            self.gpnvm = self.gpnvm | 1 << bit if action else self.gpnvm & ~(1 << bit)
            return SUCCESS, []
        if command == READ_UNIQUE_ID:
            self.write(args[0], self.unique_id)
            return SUCCESS, []
        return FAIL, []

    def run(self):
        while True:
            if self.mode == "drive":
                if self.erase_file_written():
                    self.erase()
                    self.start_boot_loader()
                else:
                    time.sleep(0.2)
                continue
            readable, _, _ = select.select([self.fd], [], [], 0.5)
            if readable:
                self.serve(os.read(self.fd, 65536))


def main():
    parser = argparse.ArgumentParser(description="Stand-in for a Dalnelix unit.")
    parser.add_argument("--dir", default=os.path.join(tempfile.gettempdir(), "dalnelix"),
                        help="the unit's folder: its drive, port, flash and state (another one for a second unit)")
    parser.add_argument("--boot", action="store_true", help="start straight in the SAM-BA boot loader")
    parser.add_argument("--chip-id", type=lambda s: int(s, 16), default=CHIP_ID_REV_A,
                        help="the chip ID register, in hex (default %08X)" % CHIP_ID_REV_A)
    options = parser.parse_args()
    unit = Unit(options.dir, options.chip_id)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    try:
        if options.boot:
            unit.start_boot_loader()
        else:
            unit.start_drive()
        unit.run()
    except KeyboardInterrupt:
        pass
    finally:
        unit.stop_boot_loader()
        register("Win32_LogicalDisk", unit.name, None)


if __name__ == "__main__":
    main()
