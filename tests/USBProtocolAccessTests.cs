/*
 * Each test starts its own socat process, which joins a pseudo-terminal at a temporary link path
 * to the DeviceStandIn program and points the PortName setting at that link. Each test then opens
 * a USBProtocolAccess, sends requests and calls Poll until the answer raises a change or an error
 * flag. Dispose kills the process and removes the link.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

using ConfigUtility.Properties;
using NorlaTo;
using Xunit;

namespace ConfigUtility.Tests {
    /// <summary>
    /// Drives USBProtocolAccess as MainWindow does, against the device stand-in joined by socat to
    /// a pseudo-terminal
    /// </summary>
    public class USBProtocolAccessTests : IDisposable {
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so each test instance gets its own
        /// link path.
        /// </summary>
        private readonly string link = Path.Combine(Path.GetTempPath(), "device-" + Guid.NewGuid().ToString("N"));
        private readonly Process socat;

        /// <summary>
        /// Start the stand-in and point the PortName setting at it
        /// </summary>
        public USBProtocolAccessTests() {
            string standIn = Path.Combine(AppContext.BaseDirectory, "DeviceStandIn.dll");
            socat = Process.Start("socat", new[] { "pty,raw,echo=0,link=" + link, "EXEC:dotnet " + standIn });
            // This waits at most 100 × 50 ms = 5 s for socat to create the link. If the link never
            // appears, Open later returns -1.
            for (int i = 0; i < 100 && !File.Exists(link); i++) {
                Thread.Sleep(50);
            }
            // This must come before any USBProtocolAccess is built, because its constructor reads
            // PortName only once.
            Settings.Default["PortName"] = link;
        }

        /// <summary>
        /// End the stand-in
        /// </summary>
        public void Dispose() {
            // Kill(true) ends the whole process tree, so the dotnet child started by EXEC ends
            // too.
            socat.Kill(true);
            socat.WaitForExit();
            File.Delete(link);
        }

        /// <summary>
        /// Poll as the timer does until the device has answered, for at most ten seconds
        /// </summary>
        private static void PollUntilAnswered(USBProtocolAccess usb) {
            // 200 × 50 ms gives the ten-second limit. The loop stops at the first change or error,
            // so callers must check which flag ended it.
            for (int i = 0; i < 200 && !usb.HasChanged() && !usb.HasError(); i++) {
                Thread.Sleep(50);
                usb.Poll();
            }
        }

        [Fact]
        public void ReadWriteRead() {
            USBProtocolAccess usb = new USBProtocolAccess();
            Assert.Equal(0, usb.Open());
            usb.ReadTables();
            PollUntilAnswered(usb);
            Assert.True(usb.IsChangeCostTableUpdate());
            Assert.Equal(new int[10], usb.GetChanges());
            Assert.False(usb.HasChanged());

            usb.WriteTables(new[] { 1, 2, 3, 4, 5, 6, 7, 8 }, new[] { 9, 10 });
            PollUntilAnswered(usb);
            Assert.False(usb.HasError());
            Assert.True(usb.IsChangeCostTableWrite());
            // Without this, the next PollUntilAnswered would stop at once on the stale change.
            usb.ClearChanges();

            usb.ReadTables();
            PollUntilAnswered(usb);
            Assert.True(usb.IsChangeCostTableUpdate());
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }, usb.GetChanges());
        }

        [Fact]
        public void RefusedWriteIsAnErrorUntilTheNextRequest() {
            USBProtocolAccess usb = new USBProtocolAccess();
            Assert.Equal(0, usb.Open());
            usb.WriteTables(new[] { 1, 2, 3, -4, 5, 6, 7, 8 }, new[] { 9, 10 });
            PollUntilAnswered(usb);
            Assert.True(usb.HasError());
            Assert.False(usb.HasChanged());

            usb.ReadTables();
            // Send clears the error before writing, so the flag drops before any answer arrives.
            Assert.False(usb.HasError());
            PollUntilAnswered(usb);
            Assert.True(usb.IsChangeCostTableUpdate());
            Assert.Equal(new int[10], usb.GetChanges());
        }

        [Fact]
        public void AbsentAndUnpluggedDevice() {
            Settings.Default["PortName"] = link + "-absent";
            Assert.Equal(-1, new USBProtocolAccess().Open());

            Settings.Default["PortName"] = link;
            USBProtocolAccess usb = new USBProtocolAccess();
            Assert.Equal(0, usb.Open());
            // With the pseudo-terminal gone, the next Poll is expected to fail, mark the error and
            // close the port.
            socat.Kill(true);
            socat.WaitForExit();
            PollUntilAnswered(usb);
            Assert.True(usb.HasError());
            Assert.False(usb.IsOpen());
            Assert.Equal(-1, usb.Open());
        }
    }
}
