/*
 * Runs the bridge end to end over a real serial line: the constructor starts socat, connects the
 * bridge to one pty and opens the other as the device, and Dispose tears these down again. The
 * event handler appends each received chunk to a shared list, and the test reads that list under
 * the same lock. Tests poll with WaitFor instead of fixed waits, then compare the concatenated
 * bytes, because chunk boundaries are not fixed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using As226;
using Xunit;
using static As226.Bridge;

namespace SerialDebugTool.Tests
{
    /// <summary>
    /// Bridge is a process-wide singleton, so all of its tests stay in this one class. A socat pty
    /// pair stands in for the device's serial line: the bridge opens end A, the test plays the
    /// device on end B.
    /// </summary>
    public class BridgeTests : IDisposable
    {
        /// <summary>
        /// A fresh directory per test instance keeps pty links from clashing with leftovers.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "bridge-" + Guid.NewGuid().ToString("N"));
        private readonly Process socat;
        private readonly SerialPort device;
        private readonly List<byte[]> received = new List<byte[]>();

        public BridgeTests()
        {
            Directory.CreateDirectory(dir);
            string a = Path.Combine(dir, "A"), b = Path.Combine(dir, "B");
            // raw,echo=0 passes bytes unchanged and stops anything written from being echoed back.
            socat = Process.Start("socat", $"pty,raw,echo=0,link={a} pty,raw,echo=0,link={b}");
            // socat creates the links some time after it starts, so their appearance is polled.
            Assert.True(WaitFor(() => File.Exists(a) && File.Exists(b)), "socat made no pty pair");

            // As MainWindow.Connect joins them.
            OnReceiveData onReceiveData = new OnReceiveData();
            onReceiveData.onDataReceiveEventHandler += (sender, args) =>
            {
                // The lock is needed because ReceivedCount and the assertions read this list from
                // the test thread.
                lock (received) received.Add(((DataNotify)args).data);
            };
            Bridge.Instance.Connect(a, 9600, Parity.None, 8, StopBits.One, onReceiveData);
            device = new SerialPort(b, 9600, Parity.None, 8, StopBits.One) { ReadTimeout = 5000 };
            device.Open();
        }

        public void Dispose()
        {
            Bridge.Instance.UnConnect();
            device.Close();
            socat.Kill();
            socat.WaitForExit(5000);
            Directory.Delete(dir, true);
        }

        private static bool WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Returns false after 10 s rather than throwing, so the caller's Assert gives the
                // message.
                if (watch.ElapsedMilliseconds > 10000) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        private int ReceivedCount()
        {
            // Counts bytes rather than chunks, because one write may arrive split across several
            // chunks.
            lock (received) return received.Sum(d => d.Length);
        }

        [Fact]
        public void ConnectSendReceiveAndDisconnect()
        {
            Assert.True(Bridge.Instance.IsConnected());
            Assert.Equal(Path.Combine(dir, "A"), Bridge.Instance.PortName);

            byte[] command = Protocol.queryState(Protocol.DEVICE_MAIN);
            Bridge.Instance.Send(command);
            byte[] got = new byte[command.Length];
            // Read may return fewer bytes than asked for, so this loops until the buffer is full.
            for (int n = 0; n < got.Length;) n += device.Read(got, n, got.Length - n);
            Assert.Equal(command, got);

            byte[] reply = { 0xFF, 0x21 };
            device.Write(reply, 0, reply.Length);
            Assert.True(WaitFor(() => ReceivedCount() == reply.Length));
            lock (received) Assert.Equal(reply, received.SelectMany(d => d).ToArray());

            Bridge.Instance.UnConnect();
            Assert.False(Bridge.Instance.IsConnected());
            Assert.Null(Bridge.Instance.PortName);
        }

        [Fact]
        public void ManySmallPiecesAllReachTheListenerInOrder()
        {
            const int count = 3000;
            byte[] sent = Enumerable.Range(0, count).Select(i => (byte)i).ToArray();
            // Values wrap at 256, so byte 256 is 0 again; order still makes every position
            // checkable.
            for (int i = 0; i < count; i++) device.Write(sent, i, 1);
            Assert.True(WaitFor(() => ReceivedCount() >= count));
            // The extra wait lets late bytes arrive, so duplicates would fail the equality check.
            Thread.Sleep(200);
            lock (received) Assert.Equal(sent, received.SelectMany(d => d).ToArray());
        }

        [Fact]
        public void EmptyTypedCommandSendsNothing()
        {
            // An empty string converts to null, so this checks that Send accepts null without
            // throwing.
            Assert.Null(Record.Exception(() => Bridge.Instance.Send(HexUtil.HexStringToBytes(""))));
            Thread.Sleep(200);
            Assert.Equal(0, device.BytesToRead);
        }
    }
}
