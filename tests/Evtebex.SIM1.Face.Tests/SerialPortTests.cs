using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using Evtebex.SIM1.Face.Core;
using Evtebex.SIM1.Face.Protocol;
using Evtebex.SIM1.Face.Transport;
using Xunit;

namespace Evtebex.SIM1.Face.Tests
{
    /// <summary>The manager over SerialPortTransport, on a pseudo-terminal pair made by socat.</summary>
    public class SerialPortTests
    {
        [Fact]
        public void SerialConnection_CarriesNotesAndRawBytes_TypedCommandsStopAtTheLicenceCheck_AndReadErrorsArriveInAFrame()
        {
            string dir = Directory.CreateTempSubdirectory("sim1-pty").FullName;
            string modulePort = Path.Combine(dir, "module"), gamePort = Path.Combine(dir, "game");
            using Process socat = Process.Start("socat", $"pty,raw,echo=0,link={modulePort} pty,raw,echo=0,link={gamePort}");
            try
            {
                // socat creates the two links after it starts, so opening either port before they
                // exist would fail.
                FaceHost.RunFramesUntil(() => File.Exists(modulePort) && File.Exists(gamePort));
                using var module = new SerialPort(modulePort, 115200) { ReadTimeout = 3000 };
                module.Open();
                using var host = new FaceHost(openMock: false);
                host.Call((ok, error) => host.Face.Configure(false, gamePort, 115200, ok, error));
                host.Call(host.Face.Open);

                // The module side announces Ready itself; WaitReady only succeeds once this note
                // has been received.
                byte[] ready = FacePacketBuilder.Build((byte)FaceMessageType.Note, new[] { (byte)FaceNoteId.Ready });
                module.Write(ready, 0, ready.Length);
                host.Call((ok, error) => host.Face.WaitReady(3000, ok, error));

                byte[] raw = FacePacketBuilder.Build(FaceCommandId.GetVersion);
                host.Call((ok, error) => host.Face.SendRawBytes(raw, ok, error));
                var received = new byte[raw.Length];
                // Read may return fewer bytes than asked for, so it loops until the whole packet
                // is in; ReadTimeout makes a short write throw instead of hang.
                for (int read = 0; read < raw.Length;)
                    read += module.Read(received, read, raw.Length - read);
                Assert.Equal(raw, received);

                // With no licence file present, the typed GetVersion fails with an error naming
                // that file, and the status reads MissingFile.
                FaceLicenseManager.Reset();
                Assert.Contains(FaceLicenseManager.LicenseFileName, host.Error<string>(host.Face.GetVersion));
                Assert.Equal(FaceLicenseStatus.MissingFile, FaceLicenseManager.Status);
                host.Call(host.Face.Close);

                // A read error on the reader thread reaches OnError in a frame, on the game's thread.
                var transport = new SerialPortTransport(gamePort, 115200);
                var errorThreads = new List<int>();
                transport.OnError += message => errorThreads.Add(Environment.CurrentManagedThreadId);
                host.Call((ok, error) => host.Face.ConfigureTransport(transport, ok, error));
                host.Call(host.Face.Open);
                // Killing socat removes the pseudo-terminal pair, so the transport's reader thread
                // gets a read error.
                socat.Kill();
                FaceHost.RunFramesUntil(() => errorThreads.Count > 0);
                Assert.Equal(Environment.CurrentManagedThreadId, errorThreads[0]);
                host.Call(host.Face.Close);
            }
            finally
            {
                socat.Kill();
            }
        }
    }
}
