/*
 * Checks the ATmegaBoot window's own jobs with no pseudo-terminal behind COM1: the lists and
 * captions at start, and Intel HEX parsing of a flash file named in the registry and of an EEPROM
 * file chosen through the dialog. It also checks the check boxes restored from and saved to the
 * registry, the details toggle, and a reset click that finds the port closed. Each test builds its
 * own Bench, which deletes the registry key before and after, so settings never carry over between
 * tests.
 */
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ATmega.Tests {
    /// <summary>
    /// The jobs of the window itself, with no serial line.
    /// </summary>
    public class FormTests {
        /// <summary>
        /// Status text expected while no flash file is loaded, and also after a rejected one.
        /// </summary>
        const string NoFlash = "没有载入闪存文件...  请先打开文件!";

        [Fact]
        public void WindowOpensWithListsAndCaptions() {
            using (Bench bench = new Bench(false)) {
                Assert.Equal("ATmegaBoot - ATmega 串口下载程序", bench.Form.Text);
                Assert.Equal(new[] { "2400", "4800", "9600", "14400", "19200", "28800", "38400", "57600", "115200" },
                    bench.Get<ComboBox>("CommSpeed").Items.Cast<string>());
                // Range(1, 19) yields 1..19, so the port list runs from COM1 through COM19.
                Assert.Equal(Enumerable.Range(1, 19).Select(n => "COM" + n), bench.Get<ComboBox>("PortSelect").Items.Cast<string>());
                // SerialTests expects this same caption while the port is open.
                Assert.Equal("关闭串口", bench.Text("PortOpenClose"));
                Assert.Equal("显示细节(&S)", bench.Text("MonitorButton"));
                Assert.False(bench.Get<Label>("lblInfo").Visible);
                Assert.Equal("", bench.Text("lblInfo"));
            }
        }

        [Fact]
        public void RememberedFlashFileIsParsedAtLoad() {
            byte[] four = { 1, 2, 3, 4 };
            // Records at 0x0100 (16 bytes) and 0x0110 (8 bytes): the count is the span 0x0118 -
            // 0x0100 = 24, not measured from address 0.
            using (Bench bench = new Bench(false, "FlashFileName", Bench.HexFile("flash.hex",
                Bench.Record(0x0100, 0, new byte[16]), Bench.Record(0x0110, 0, new byte[8]), Bench.Record(0, 1)))) {
                Assert.Equal("闪存载入完毕, 24 字节", bench.Messages.Last());
                Assert.NotEqual(NoFlash, bench.Text("Status"));
            }
            // An 02 record gives a segment (0x1000 << 4) and an 04 record the upper 16 bits: the
            // data after either lands at 0x10000, so 0x0000..0x10003 counts 65540 bytes.
            foreach (string extended in new[] { Bench.Record(0, 2, 0x10, 0x00), Bench.Record(0, 4, 0x00, 0x01) }) {
                using (Bench bench = new Bench(false, "FlashFileName", Bench.HexFile("flash.hex",
                    Bench.Record(0, 0, four), extended, Bench.Record(0, 0, four)))) {
                    Assert.Equal("闪存载入完毕, 65540 字节", bench.Messages.Last());
                }
            }
            // Record(0, 0, four) is :0400000001020304F2, whose sum 4 + 1 + 2 + 3 + 4 = 0x0E is
            // negated to 0xF2; F2 appears only as the checksum, so only the sum breaks.
            string wrongChecksum = Bench.Record(0, 0, four).Replace("F2", "F3");
            // The second is that same record without its leading colon.
            foreach (string bad in new[] { wrongChecksum, "0400000001020304F2" }) {
                using (Bench bench = new Bench(false, "FlashFileName", Bench.HexFile("flash.hex", bad))) {
                    Assert.Equal(NoFlash, bench.Text("Status"));
                    // A rejected file also leaves the file name box empty.
                    Assert.Equal("", bench.Text("FlashFileName"));
                }
            }
        }

        [Fact]
        public void EEpromFileIsParsedWhenOpened() {
            using (Bench bench = new Bench(false)) {
                // Bytes at 0x10..0x12 and 0x20 give the span 0x21 - 0x10 = 17.
                bench.OpenFile("EEpromOpen", Bench.HexFile("eeprom.hex", Bench.Record(0x10, 0, 1, 2, 3), Bench.Record(0x20, 0, 4)));
                Assert.Equal("EEprom载入完毕, 17 字节", bench.Messages.Last());

                bench.OpenFile("EEpromOpen", Bench.HexFile("eeprom.hex", Bench.Record(0x1001, 0, 1)));
                Assert.Equal("EEprom文件超出范围.", bench.Messages.Last());
                Assert.Equal("没有载入EEprom文件...  请先打开文件!", bench.Text("Status"));
                Assert.Equal("", bench.Text("EEpromFileName"));

                // A cancelled dialog loads nothing, though it still holds the name chosen last.
                bench.OpenFile("FlashOpen", null);
                Assert.Equal("", bench.Text("FlashFileName"));
                // A real file sets the dialog's FileName, so the cancel below checks that a name
                // left in the dialog is still not taken.
                bench.OpenFile("FlashOpen", Bench.HexFile("flash.hex", Bench.Record(0, 0, 1)));
                bench.OpenFile("EEpromOpen", null);
                Assert.Equal("", bench.Text("EEpromFileName"));
            }
        }

        [Fact]
        public void SavedSettingsComeBackAndChangesAreSaved() {
            string[] boxes = { "BLB01", "BLB02", "BLB11", "BLB12", "DTR", "RTS" };
            string[] names = { "BLB01", "BLB02", "BLB11", "BLB12", "CommDTR", "CommRTS" };
            // SelectMany gives name, value pairs in the order Bench reads them, seeding each box
            // True.
            using (Bench bench = new Bench(false, names.SelectMany(name => new[] { name, "True" }).ToArray())) {
                for (int i = 0; i < boxes.Length; i++) {
                    CheckBox box = bench.Get<CheckBox>(boxes[i]);
                    Assert.True(box.Checked, boxes[i]);
                    // Each change is in the registry at once and is read back before the next box.
                    box.Checked = false;
                    Assert.Equal("False", Registry.CurrentUser.OpenSubKey("Software\\ATmegaLoader").GetValue(names[i]).ToString());
                }
            }
        }

        [Fact]
        public void DetailsButtonShowsAndHidesTheEchoLabel() {
            using (Bench bench = new Bench(false)) {
                // Two clicks return the label's visibility and the caption to their starting
                // state.
                bench.Click("MonitorButton");
                Assert.True(bench.Get<Label>("lblInfo").Visible);
                Assert.Equal("隐藏细节(&S)", bench.Text("MonitorButton"));
                bench.Click("MonitorButton");
                Assert.False(bench.Get<Label>("lblInfo").Visible);
                Assert.Equal("显示细节(&S)", bench.Text("MonitorButton"));
            }
        }

        [Fact]
        public void ResetWithThePortClosedSaysSo() {
            using (Bench bench = new Bench(false)) {
                // Bench(false) links no line as COM1, and the reset is expected to leave the
                // closed-port message.
                bench.Click("SendReset");
                Assert.Equal("串口已关闭!", bench.Messages.Last());
            }
        }
    }
}
