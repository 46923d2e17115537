/*
 * Runs the ATmegaBoot form against a BootTarget thread on a pseudo-terminal linked as COM1, or
 * against bytes a test writes to and reads from the line's master end itself. Target tests start
 * it with an ident, wait for its updated report, then inspect the flash image, EEPROM bytes and
 * lock byte it kept. Hand-played tests drive the exchange directly ('>' answered by '<', '!'
 * asking for a frame, '@' asking for it again, ')' before the EEPROM pass) and check the bytes
 * sent back and the texts shown.
 */
using System.Linq;
using System.Windows.Forms;
using AvrTarget;
using Xunit;

namespace ATmega.Tests {
    /// <summary>
    /// The bootloader session: the real form against the stand-in target on a pseudo-terminal,
    /// or against characters a test writes to the line itself.
    /// </summary>
    public class SerialTests {
        /// <summary>
        /// Looked for among all the status texts the bench recorded, not only the one shown at the
        /// end.
        /// </summary>
        const string Done = "成功完成, 等待下一个目标";

        /// <summary>
        /// 80 bytes at 0x50..0x9F: with 64-byte pages, pages 0..2 and an image of 192 bytes.
        /// </summary>
        static readonly byte[] FlashData = Enumerable.Range(0, 80).Select(i => (byte)(i * 7 + 3)).ToArray();

        static string FlashFile() {
            // Records of 16, 32 and 32 bytes at 0x50, 0x60 and 0x80 leave no gap, and the 01
            // record ends the file.
            return Bench.HexFile("flash.hex", Bench.Record(0x50, 0, FlashData.Take(16).ToArray()),
                Bench.Record(0x60, 0, FlashData.Skip(16).Take(32).ToArray()), Bench.Record(0x80, 0, FlashData.Skip(48).ToArray()), Bench.Record(0, 1));
        }

        /// <summary>
        /// Page size letter: 'R' is index 1 in QRSTV, so 32 &lt;&lt; 1 = 64 bytes; 'T' in DTfp4 is
        /// index 3, so 32 &lt;&lt; 3 = 256.
        /// </summary>
        [Theory]
        [InlineData(BootTarget.DefaultIdent, "ATmega8", "64 字节", "512 字", "8K 字节", "512 字节")]
        [InlineData("DTfp4", "ATmega128", "256 字节", "4K 字", "128K 字节", "4K 字节")]
        public void TargetIdentifiesItself(string ident, string device, string page, string boot, string flash, string eeprom) {
            using (Bench bench = new Bench(true)) {
                bench.StartTarget(ident);
                bench.WaitUntil(() => bench.Text("EEpromSize") == eeprom);
                Assert.Equal(new[] { device, page, boot, flash },
                    new[] { bench.Text("Device"), bench.Text("PageSize"), bench.Text("BootSize"), bench.Text("FlashSize") });
            }
        }

        [Fact]
        public void RememberedFlashFileIsProgrammed() {
            using (Bench bench = new Bench(true, "FlashFileName", FlashFile())) {
                bench.StartTarget(BootTarget.DefaultIdent);
                bench.WaitUntil(() => bench.Reported("updated"));
                // 192 = (2 + 1) * 64, so page 2 was the highest frame received.
                Assert.Equal(192, bench.Target.FlashEnd);
                // Bytes 0xA0..0xBF come from page 2's frame, since the target copies whole frames,
                // so the form padded that page with 0xFF.
                Assert.Equal(Enumerable.Repeat((byte)0xff, 0x50).Concat(FlashData).Concat(Enumerable.Repeat((byte)0xff, 192 - 0xa0)),
                    bench.Target.Flash.Take(192));
                Assert.Contains(Done, bench.StatusTexts);
                Assert.Equal(0, bench.Get<ProgressBar>("ProgressBar").Value);
            }
        }

        [Fact]
        public void OpenedEEpromFileIsProgrammedByteByByte() {
            using (Bench bench = new Bench(true)) {
                bench.OpenFile("EEpromOpen", Bench.HexFile("eeprom.hex", Bench.Record(0x10, 0, 1, 2, 3), Bench.Record(0x20, 0, 4, 5)));
                bench.StartTarget(BootTarget.DefaultIdent);
                bench.WaitUntil(() => bench.Reported("updated"));
                // Five one-byte frames, 0x10..0x12 and 0x20..0x21, with none for the gap between
                // them.
                Assert.Equal(new[] { 0x10, 0x11, 0x12, 0x20, 0x21 }, bench.Target.EEprom.Keys);
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, bench.Target.EEprom.Values);
                // Every EEPROM sum includes both address bytes, and the target checks them.
                Assert.DoesNotContain(bench.Target.Reports, report => report.Contains("refused"));
                Assert.Contains(Done, bench.StatusTexts);
            }
            using (Bench bench = new Bench(true)) {
                bench.OpenFile("EEpromOpen", Bench.HexFile("eeprom.hex", Bench.Record(0, 0, 9)));
                // One byte, then the end of the pass, taken on the serial thread.
                bench.WriteToWorkerThread(")!!");
                // Address bytes 0, 0, data 9, sum 0 + 0 + 9 = 9; the second '!' then gets the end
                // marker 0xFF 0xFF.
                Assert.Equal(new byte[] { 0, 0, 9, 9, 0xff, 0xff }, bench.Read(6));
                Assert.Equal(0, bench.Get<ProgressBar>("ProgressBar").Value);
            }
        }

        [Fact]
        public void CheckedLockBitsArriveWithTheirComplement() {
            using (Bench bench = new Bench(true, "BLB01", "True", "BLB11", "True")) {
                bench.StartTarget(BootTarget.DefaultIdent);
                bench.WaitUntil(() => bench.Reported("updated"));
                // The two checked boxes give 0x14, with bits 2 and 4 set, sent with its complement
                // ~0x14 = 0xEB.
                Assert.Contains("lock byte 0x14 / 0xEB accepted", bench.Target.Reports);
            }
        }

        [Fact]
        public void ResendRequestRepeatsThePageAndFourEndThePass() {
            using (Bench bench = new Bench(true, "FlashFileName", FlashFile())) {
                bench.Write("R>");
                Assert.Equal((byte)'<', bench.Read(1)[0]);
                bench.Write("!");
                // Two page-number bytes, 64 data bytes and one sum make 67.
                byte[] page = bench.Read(2 + 64 + 1);
                // Each '@' gets the same 67 bytes again; no failure shows before the fourth, and
                // after it the failure message and the error status follow.
                for (int resend = 1; resend <= 4; resend++) {
                    Assert.DoesNotContain("编程失败", bench.Messages);
                    bench.Write("@");
                    Assert.Equal(page, bench.Read(page.Length));
                }
                bench.WaitUntil(() => bench.Messages.Contains("编程失败"));
                Assert.Equal("错误发生...", bench.Text("Status"));
            }
        }

        [Fact]
        public void MissingFilesAreAnsweredWithTheEndMarker() {
            using (Bench bench = new Bench(true)) {
                // Emptied first so that the no-flash text seen later comes from this '!', not from
                // the load.
                bench.Get<TextBox>("Status").Text = "";
                bench.Write(">!");
                // '>' gets '<', and '!' with no flash file gets only the end marker.
                Assert.Equal(new byte[] { (byte)'<', 0xff, 0xff }, bench.Read(3));
                Assert.Equal("没有载入闪存文件...  请先打开文件!", bench.Text("Status"));
                bench.Write(")!");
                Assert.Equal(new byte[] { 0xff, 0xff }, bench.Read(2));
                Assert.Equal("没有载入EEprom文件...  请先打开文件!", bench.Text("Status"));
            }
        }

        [Fact]
        public void TargetNoticesAreEchoedAndShown() {
            using (Bench bench = new Bench(true)) {
                bench.Write("U");
                Assert.Equal((byte)'U', bench.Read(1)[0]);
                bench.Write("X");
                bench.WaitUntil(() => bench.Text("Status") == "MCU已退出BootLoader系统");
                bench.Write("8");
                bench.WaitUntil(() => bench.Text("Status") == "复位并成功更新MCU程序!");
                bench.Write(new string('*', 32));
                // U, X, 8 and 32 '*' gather to 35 characters.
                bench.WaitUntil(() => bench.Text("lblInfo") == "UX8" + new string('*', 32));
                bench.Write("*");
                // The 36th character starts the label over with just itself.
                bench.WaitUntil(() => bench.Text("lblInfo") == "*");
                // '>' with no flash file: the end marker, and its reply is consumed. The label is
                // shown, so it has a handle.
                bench.Click("MonitorButton");
                // Cross-thread checks are on during this call, so the label update must go through
                // Invoke.
                bench.WriteToWorkerThread(">*");
                Assert.Equal(">", bench.Text("lblInfo"));
            }
        }

        [Fact]
        public void ResetRestartsTheTargetAndNeedsAnOpenPort() {
            using (Bench bench = new Bench(true)) {
                bench.StartTarget(BootTarget.DefaultIdent);
                bench.WaitUntil(() => bench.Reported("updated"));
                // Emptied so that the wait below sees it filled again by the session the reset
                // starts.
                bench.Get<Label>("Device").Text = "";
                bench.Click("SendReset");
                Assert.Equal("复位已发送", bench.Messages.Last());
                bench.WaitUntil(() => bench.Text("Device") == "ATmega8");

                bench.Click("PortOpenClose");
                Assert.Equal("打开串口", bench.Text("PortOpenClose"));
                bench.Click("SendReset");
                Assert.Equal("串口已关闭!", bench.Messages.Last());
                bench.Click("PortOpenClose");
                Assert.Equal("关闭串口", bench.Text("PortOpenClose"));
                Assert.True(bench.Port.IsOpen);
            }
        }

        [Fact]
        public void MissingPortFallsBackToCom1() {
            using (Bench bench = new Bench(true)) {
                // Index 4 is COM5, with no line behind it; the form falls back to index 0 and
                // opens COM1.
                bench.Get<ComboBox>("PortSelect").SelectedIndex = 4;
                Assert.Equal(0, bench.Get<ComboBox>("PortSelect").SelectedIndex);
                Assert.Equal("COM1", bench.Port.PortName);
                Assert.True(bench.Port.IsOpen);
            }
        }
    }
}
