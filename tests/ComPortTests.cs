/*
 * These tests run ComPort against a loopback serial line started from a stub and check the exact
 * reply string each command returns and how many message boxes it shows. OverLine starts the stub,
 * waits for the COM7 link, runs the command inside Dismissing, then kills the stub and deletes the
 * link. Dismissing ticks a WinForms timer that closes and counts open forms. Reply pads an
 * expected frame to the 70-character form that replies are compared against.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using TestComWriter;
using Xunit;

namespace Tests {
    // One class, so that xunit does not run these in parallel on the same port.
    public class ComPortTests {
        /// <summary>
        /// Line is the port the stub serves; NoLine gets no stub and is used for the failure path.
        /// </summary>
        const int Line = 7;
        const int NoLine = 8;

        // Runs command with a fresh loopback line from stubs/display at ./COM7, which sends each
        // frame back, and closes every box the command shows; boxes counts them.
        static string OverLine(Func<int, string> command, out int boxes) {
            string link = "COM" + Line;
            string display = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/display");
            Process socat = Process.Start(new ProcessStartInfo(display, Line.ToString()) { UseShellExecute = false });
            try {
                // The link exists only once the stub has set up the line, so the command must not
                // start before then.
                while (!File.Exists(link))
                    Thread.Sleep(20);
                return Dismissing(() => command(Line), out boxes);
            } finally {
                // This runs in finally, so a throwing command still leaves no stub running.
                // Deleting the link stops the next test's wait from passing at once on a stale
                // file.
                socat.Kill();
                socat.WaitForExit();
                File.Delete(link);
            }
        }

        // A box waits for OK in its own modal loop, where this timer ticks and closes it.
        static T Dismissing<T>(Func<T> action, out int boxes) {
            HashSet<Form> seen = new HashSet<Form>();
            // A Forms timer ticks through the thread's message loop, so it fires while a modal box
            // is pumping messages.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) => {
                // ToList copies the collection first, because Close changes OpenForms during the
                // loop.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) {
                    // The set counts a form once even if it stays open over several ticks.
                    seen.Add(form);
                    form.Close();
                }
            };
            timer.Start();
            try {
                return action();
            } finally {
                timer.Dispose();
                // This is assigned in finally, so the out value is set even when the action
                // throws.
                boxes = seen.Count;
            }
        }

        // The reply as ComPort reads it: 70 ASCII characters (0x80 and above as '?'), NUL-padded.
        static string Reply(string frame) {
            return frame.PadRight(70, '\0');
        }

        [Theory]
        [InlineData("firmwareVersionDisplay", "0D1302?")]
        [InlineData("setDefaultFactorySN", "SNxxxx.")]
        [InlineData("getFactorySN", "091834")]
        [InlineData("BtON", "BTON")]
        [InlineData("BtOFF", "BTOFF")]
        [InlineData("displayOk", "correct")]
        [InlineData("displayCancel", "mistake")]
        [InlineData("clearDisplay", "CLS")]
        [InlineData("displayWriteMode", "BTDISPLAY")]
        [InlineData("commandWriteMode", "BTCOMMAND")]
        [InlineData("nfcAnalogEnabled", "NFCCARDON")]
        [InlineData("nfcAnalogDisabled", "NFCCARDOFF")]
        [InlineData("nfcWebTagEnabled", "NFCWEBON")]
        [InlineData("nfcWebTagDisabled", "NFCWEBOFF")]
        [InlineData("openTheBeep", "BEEPON")]
        [InlineData("closeTheBeep", "BEEPOFF")]
        [InlineData("amountDisabled", "AMOUNTOFF")]
        [InlineData("amountEnabled", "AMOUNTON")]
        public void FixedCommandSendsItsFrame(string command, string text) {
            int boxes;
            // Each listed method is invoked by name with only the port, so it must take a single
            // int.
            string reply = OverLine(port => (string)typeof(ComPort).GetMethod(command).Invoke(new ComPort(), new object[] { port }), out boxes);
            Assert.Equal(Reply("\u0002?\u0003" + text + "\u0003"), reply);
            Assert.Equal(0, boxes);
        }

        [Fact]
        public void SetSNFramesTheSerialNumber() {
            int boxes;
            Assert.Equal(Reply("\u0002?\u0003SN1234.\u0003"), OverLine(port => new ComPort().setSN(port, "1234"), out boxes));
        }

        [Fact]
        public void WriteDataShowsTheLengthAndFramesTheText() {
            int boxes;
            Assert.Equal(Reply("\u0002?\u0002\u0004abc\u0002?\u0003"), OverLine(port => new ComPort().writeData(port, "abc"), out boxes));
            Assert.Equal(1, boxes);
        }

        [Fact]
        public void SendOnlyNFCDataFramesTheData() {
            int boxes;
            // The 0x00 0x06 before "card42" matches its six characters.
            Assert.Equal(Reply("\u0002?\u0002\u0000\u0006card42\u0002?\u0003"), OverLine(port => new ComPort().sendOnlyNFCData(port, "card42"), out boxes));
        }

        [Fact]
        public void SendQRFramesTheUrlWithItsLength() {
            string url = "https://pay.example/q?id=7";
            int boxes;
            // The URL has 26 characters, which is 0x1a after the 0x00.
            Assert.Equal(Reply("\u0002?\u0002\u0000\u001a" + url + "\u0002?\u0003"), OverLine(port => new ComPort().sendQR(port, url), out boxes));
        }

        [Fact]
        public void DisplayEnglishOrRussianSendsItsFixedFrame() {
            int boxes;
            // The "any" argument does not appear in the frame, and 0x18 is the 24 characters of
            // the fixed text.
            Assert.Equal(Reply("\u0002?\u0002\u0000\u0018 ???????  OK  English OK\u0002?\u0003"), OverLine(port => new ComPort().displayEnglishOrRussian(port, "any"), out boxes));
        }

        [Fact]
        public void NoLineShowsTheSendErrorAndReturnsThePortError() {
            // This takes the message from reading a never-opened SerialPort instead of hardcoding
            // the framework's text.
            string closed = Assert.Throws<InvalidOperationException>(() => new SerialPort().Read(new byte[1], 0, 1)).Message;
            int boxes;
            Assert.Equal(closed, Dismissing(() => new ComPort().displayOk(NoLine), out boxes));
            Assert.Equal(1, boxes);
            // On a ComPort that has opened no port, Write with false returns 1 and shows no box.
            Assert.Equal(1, Dismissing(() => new ComPort().Write(new byte[] { 0x02 }, false), out boxes));
            Assert.Equal(0, boxes);
        }

        [Fact]
        public void StartComPortOpensAFreePortAndRefusesAnOpenOne() {
            ComPort comPort = new ComPort();
            long first = -1, again = -1;
            int boxes;
            // The same instance opens the port twice and closes it before OverLine kills the stub,
            // and the lambda returns "" only because OverLine expects a string.
            OverLine(port => {
                first = comPort.StartComPort(port);
                again = comPort.StartComPort(port);
                comPort.StopComPort();
                return "";
            }, out boxes);
            Assert.Equal(1, first);
            Assert.Equal(0, again);
        }
    }
}
