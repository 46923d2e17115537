// Stand-in for the target (not part of ATmegaBoot): an ATmega running its bootloader at the other
// end of the serial line, reached through a pseudo-terminal. Every rule it follows is taken from
// what ATmegaBoot sends and expects; it keeps what it accepts in memory and prints it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace AvrTarget {
    public class BootTarget {
        /// <summary>
        /// Answer to an end marker: a character that no table of ATmegaBoot uses.
        /// </summary>
        const char EndAnswer = '*';
        /// <summary>
        /// ATmega8: device 'A', 64-byte pages 'R', 512-word boot section 'c', 8K flash 'l',
        /// 512-byte EEPROM '1'.
        /// </summary>
        public const string DefaultIdent = "ARcl1";

        class Restart : Exception {
            public Restart(string reason) : base(reason) {
            }
        }

        readonly Pty Line;
        readonly string Ident;
        readonly int PageSize;
        public readonly byte[] Flash = new byte[512 * 1024];
        /// <summary>
        /// End of the last page written: the flash image is Flash[0 .. FlashEnd - 1].
        /// </summary>
        public int FlashEnd;
        public readonly SortedDictionary<int, byte> EEprom = new SortedDictionary<int, byte>();
        public int LockByte;
        /// <summary>
        /// Every line the target printed, in order.
        /// </summary>
        public readonly List<string> Reports = new List<string>();
        string FlashHexFile;
        string EEpromHexFile;
        string Received = "";

        public BootTarget(Pty line, string ident) {
            Line = line;
            Ident = ident;
            foreach (char c in ident) {
                int index = "QRSTV".IndexOf(c);
                if (index >= 0) {
                    PageSize = index < 4 ? 32 << index : 512;
                }
            }
        }

        public static void Main(string[] args) {
            string link = "COM1", ident = DefaultIdent, flashHex = null, eepromHex = null;
            for (int i = 0; i + 1 < args.Length; i += 2) {
                if (args[i] == "--link") link = args[i + 1];
                if (args[i] == "--ident") ident = args[i + 1];
                if (args[i] == "--flash") flashHex = args[i + 1];
                if (args[i] == "--eeprom") eepromHex = args[i + 1];
            }
            Pty line = new Pty(link);
            Console.WriteLine(link + " -> " + line.SlavePath + ", ident " + ident);
            BootTarget target = new BootTarget(line, ident);
            target.FlashHexFile = flashHex;
            target.EEpromHexFile = eepromHex;
            target.Run();
        }

        /// <summary>
        /// Runs the target on a thread of its own, for a program in the same process.
        /// </summary>
        public void Start() {
            Thread thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Plays sessions until the line is closed; "RST" while waiting starts a new one.
        /// </summary>
        public void Run() {
            try {
                while (true) {
                    try {
                        Session();
                    }
                    catch (Restart restart) {
                        Report(restart.Message + ": starting again");
                    }
                }
            }
            catch (ObjectDisposedException) {
            }
        }

        /// <summary>
        /// One session from the start; what the target holds is what this session wrote.
        /// </summary>
        void Session() {
            Received = "";
            for (int i = 0; i < Flash.Length; i++) {
                Flash[i] = 0xff;
            }
            FlashEnd = 0;
            EEprom.Clear();
            LockByte = -1;
            do {
                Send("U");
            } while (!WaitFor('U', 1000));
            Send(Ident);
            Send(">");
            if (!WaitFor('<', 3000)) {
                Send("X");
                Report("no '<': left the bootloader");
                WaitFor(-1, -1);
            }
            Report("session started");

            Send("!");
            while (ReceiveFrame(PageSize)) {
            }
            Report("flash done");

            Send(")!");
            while (ReceiveFrame(1)) {
            }
            Report("eeprom done");

            Send("%");
            int lockByte = Next(), complement = Next();
            if (lockByte == (byte)~complement) {
                LockByte = lockByte;
                Report(string.Format("lock byte 0x{0:X2} / 0x{1:X2} accepted", lockByte, complement));
            }
            else {
                Report(string.Format("lock byte 0x{0:X2} / 0x{1:X2} refused", lockByte, complement));
            }

            Send("8");
            Report("updated");
            ReportImage();
            WaitFor(-1, -1);
        }

        /// <summary>
        /// Reads one frame: two address bytes (a flash page number, or an EEPROM address), size
        /// data bytes and their sum. A flash sum covers the data only, an EEPROM sum the address as
        /// well. Returns false at the end marker 0xFF 0xFF.
        /// </summary>
        bool ReceiveFrame(int size) {
            int high = Next(), low = Next();
            if (high == 0xff && low == 0xff) {
                Send(EndAnswer.ToString());
                return false;
            }
            int address = (high << 8) + low;
            byte[] data = new byte[size];
            byte sum = (byte)(size == 1 ? high + low : 0);
            for (int i = 0; i < size; i++) {
                data[i] = (byte)Next();
                sum += data[i];
            }
            int frameSum = Next();
            string name = size == 1 ? string.Format("eeprom 0x{0:X4}", address) : "flash page #" + address;
            if (frameSum != sum) {
                Report(name + string.Format(" refused: sum 0x{0:X2}, computed 0x{1:X2}", frameSum, sum));
                Send("@");
                return true;
            }
            if (size == 1) {
                EEprom[address] = data[0];
            }
            else {
                Array.Copy(data, 0, Flash, address * size, size);
                FlashEnd = Math.Max(FlashEnd, (address + 1) * size);
            }
            Report(name + " accepted");
            Send("!");
            return true;
        }

        void ReportImage() {
            SortedDictionary<int, byte> flash = new SortedDictionary<int, byte>();
            for (int i = 0; i < FlashEnd; i++) {
                flash[i] = Flash[i];
            }
            Report("flash image, " + FlashEnd + " bytes:\n" + Hex(flash, FlashHexFile));
            Report("eeprom bytes, " + EEprom.Count + " written:\n" + Hex(EEprom, EEpromHexFile));
            Report("lock byte: " + (LockByte < 0 ? "none" : string.Format("0x{0:X2}", LockByte)));
        }

        /// <summary>
        /// Intel HEX of the given bytes, records of up to 16 contiguous bytes within one 64K
        /// block, with an 04 record where the block changes; written to file as well when one is
        /// named.
        /// </summary>
        static string Hex(SortedDictionary<int, byte> bytes, string file) {
            StringWriter hex = new StringWriter();
            List<byte> record = new List<byte>();
            int start = 0, upper = 0;
            foreach (KeyValuePair<int, byte> pair in bytes) {
                if (record.Count == 16 || (record.Count > 0 && (start + record.Count != pair.Key || (pair.Key & 0xffff) == 0))) {
                    HexRecord(hex, start & 0xffff, 0, record);
                }
                if (record.Count == 0) {
                    start = pair.Key;
                    if ((start >> 16) != upper) {
                        upper = start >> 16;
                        HexRecord(hex, 0, 4, new List<byte> { (byte)(upper >> 8), (byte)upper });
                    }
                }
                record.Add(pair.Value);
            }
            if (record.Count > 0) {
                HexRecord(hex, start & 0xffff, 0, record);
            }
            HexRecord(hex, 0, 1, record);
            if (file != null) {
                File.WriteAllText(file, hex.ToString());
            }
            return hex.ToString();
        }

        static void HexRecord(StringWriter hex, int address, int type, List<byte> data) {
            byte sum = (byte)(data.Count + (address >> 8) + address + type);
            hex.Write(":{0:X2}{1:X4}{2:X2}", data.Count, address, type);
            foreach (byte b in data) {
                hex.Write("{0:X2}", b);
                sum += b;
            }
            hex.Write("{0:X2}\n", (byte)-sum);
            data.Clear();
        }

        void Send(string characters) {
            foreach (char c in characters) {
                Line.Write((byte)c);
            }
        }

        /// <summary>
        /// Next byte of a frame; a program that stops sending for five seconds starts the target
        /// again.
        /// </summary>
        int Next() {
            int b = Line.ReadByte(5000);
            if (b < 0) {
                throw new Restart("no answer");
            }
            return b;
        }

        /// <summary>
        /// Waits for the character wanted (-1: none), up to timeout milliseconds (-1: for ever);
        /// other characters are dropped, and "RST" among them starts the target again.
        /// </summary>
        bool WaitFor(int wanted, int timeout) {
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            while (timeout < 0 || DateTime.Now < end) {
                int b = Line.ReadByte(timeout < 0 ? -1 : Math.Max(1, (int)(end - DateTime.Now).TotalMilliseconds));
                if (b < 0) {
                    break;
                }
                Received = (Received + (char)b).Substring(Math.Max(0, Received.Length - 2));
                if (Received == "RST") {
                    throw new Restart("RST");
                }
                if (b == wanted) {
                    return true;
                }
            }
            return false;
        }

        void Report(string text) {
            lock (Reports) {
                Reports.Add(text);
            }
            Console.WriteLine(text);
        }
    }
}
