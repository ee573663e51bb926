/*
 * Moves SI-M1 bytes between a serial port and the caller. The base class owns the received-bytes
 * and error events. SerialPortTransport reads the port on a background thread and queues each read
 * under a lock. It raises the events only when Tick is called, so handlers run on whichever thread
 * calls Tick. Open must come before Send, and Tick has to be called repeatedly for anything to be
 * delivered.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace Evtebex.SIM1.Face.Transport
{
    /// <summary>Common read-loop and event behaviour for SI-M1 byte-stream transports.</summary>
    public abstract class FaceModuleTransportBase : IFaceModuleTransport
    {
        public abstract bool IsOpen { get; }

        public event Action<byte[]> OnBytesReceived;
        public event Action<string> OnError;

        public abstract void Open();
        public abstract void Close();
        public abstract void Send(byte[] bytes);

        /// <summary>
        /// Does nothing here; SerialPortTransport overrides it to deliver queued data.
        /// </summary>
        public virtual void Tick()
        {
        }

        protected void RaiseBytesReceived(byte[] bytes)
        {
            OnBytesReceived?.Invoke(bytes);
        }

        protected void RaiseError(string message)
        {
            OnError?.Invoke(message);
        }
    }

    /// <summary>Windows serial transport using a background reader and a main-thread event queue.</summary>
    public sealed class SerialPortTransport : FaceModuleTransportBase
    {
        private readonly object _queueLock = new object();
        private readonly Queue<byte[]> _queue = new Queue<byte[]>();
        private readonly Queue<string> _errors = new Queue<string>();
        private SerialPort _port;
        private Thread _thread;
        /// <summary>
        /// Volatile so the reader thread sees Close clear it and then leaves its loop.
        /// </summary>
        private volatile bool _running;

        public override bool IsOpen => _port != null && _port.IsOpen;
        /// <summary>
        /// PortName and BaudRate are read only in Open, so changing them has no effect on a port
        /// that is already open.
        /// </summary>
        public string PortName { get; set; } = "COM3";
        public int BaudRate { get; set; } = 115200;
        public int ReadBufferSize { get; set; } = 4096;

        public SerialPortTransport()
        {
        }

        public SerialPortTransport(string portName, int baudRate)
        {
            PortName = portName;
            BaudRate = baudRate;
        }

        public override void Open()
        {
            if (IsOpen) return;

            // The 50 ms read timeout makes Read return regularly through TimeoutException, which
            // lets the loop notice when _running turns false.
            _port = new SerialPort(PortName, BaudRate)
            {
                ReadTimeout = 50,
                WriteTimeout = 500,
            };
            _port.Open();
            _running = true;
            _thread = new Thread(ReadLoop) { IsBackground = true, Name = "SI-M1 Serial Reader" };
            _thread.Start();
        }

        public override void Close()
        {
            _running = false;
            // Waits at most 200 ms for the reader. It is a background thread, so it does not keep
            // the process alive if it is still running.
            try { _thread?.Join(200); }
            catch (Exception ex) { RaiseError(ex.Message); }

            try
            {
                if (_port != null)
                {
                    if (_port.IsOpen) _port.Close();
                    _port.Dispose();
                    _port = null;
                }
            }
            catch (Exception ex) { RaiseError(ex.Message); }

            // Drops undelivered bytes and errors, so a later Open starts with empty queues.
            lock (_queueLock)
            {
                _queue.Clear();
                _errors.Clear();
            }
        }

        public override void Send(byte[] bytes)
        {
            if (!IsOpen) throw new InvalidOperationException("Serial port is not open.");
            _port.Write(bytes, 0, bytes.Length);
        }

        public override void Tick()
        {
            while (true)
            {
                byte[] payload = null;
                string error = null;
                // One item is taken per lock, and events are raised outside the lock, so a handler
                // may call Send or Close without blocking the reader. Bytes are taken before
                // errors, so an error is raised only once the byte queue is empty at that moment.
                lock (_queueLock)
                {
                    if (_queue.Count > 0) payload = _queue.Dequeue();
                    else if (_errors.Count > 0) error = _errors.Dequeue();
                }
                if (error != null)
                {
                    RaiseError(error);
                    continue;
                }
                if (payload == null) return;
                RaiseBytesReceived(payload);
            }
        }

        private void ReadLoop()
        {
            var buffer = new byte[ReadBufferSize];
            while (_running && _port != null)
            {
                try
                {
                    int read = _port.Read(buffer, 0, buffer.Length);
                    if (read <= 0) continue;

                    // The read buffer is reused, so each chunk is copied into its own array before
                    // it is queued.
                    var bytes = new byte[read];
                    Buffer.BlockCopy(buffer, 0, bytes, 0, read);
                    lock (_queueLock) _queue.Enqueue(bytes);
                }
                catch (TimeoutException)
                {
                }
                catch (Exception ex)
                {
                    lock (_queueLock) _errors.Enqueue(ex.Message);
                    // Pauses after other failures so that a persistent error does not fill the
                    // queue in a tight loop.
                    Thread.Sleep(50);
                }
            }
        }
    }
}
