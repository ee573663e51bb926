/*
 * Serializes commands to the face module over one transport and pairs each command with its reply.
 * A caller takes the single-slot gate, records a pending completion and command id under a lock,
 * then sends the built packet. Incoming bytes flow from the transport, or from InjectBytes,
 * through the shared parser into HandlePacket, which raises events and completes the pending wait
 * when a reply's Mid matches. Chunked sends run one ordinary command for the header payload, then
 * one per slice of data. Dispose detaches the transport handlers and cancels any wait.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Evtebex.SIM1.Face.Core;
using Evtebex.SIM1.Face.Models;
using Evtebex.SIM1.Face.Protocol;
using Evtebex.SIM1.Face.Transport;

namespace Evtebex.SIM1.Face.Commands
{
    public sealed class FaceCommandService : IDisposable
    {
        private readonly IFaceModuleTransport transport;
        private readonly FacePacketParser parser = new FacePacketParser();
        /// <summary>
        /// Allows one command in flight at a time; pending and pendingCommandId describe only that
        /// one.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private readonly object pendingLock = new object();
        /// <summary>
        /// Kept in a field so Dispose can remove the same delegate instance that was added.
        /// </summary>
        private readonly Action<string> onErrorHandler;
        private TaskCompletionSource<FaceReply> pending;
        private FaceCommandId pendingCommandId;
        private bool disposed;

        public FaceCommandService(IFaceModuleTransport transport)
        {
            this.transport = transport ?? throw new ArgumentNullException(nameof(transport));
            onErrorHandler = error => OnError?.Invoke(error);
            this.transport.OnBytesReceived += HandleBytes;
            this.transport.OnError += onErrorHandler;
        }

        public event Action<FaceReply> OnReplyReceived;
        public event Action<FaceNote> OnNoteReceived;
        public event Action<FacePacket> OnDataPacketReceived;
        public event Action<string> OnRawLog;
        public event Action<string> OnError;

        public FaceCommandId? CurrentCommand { get; private set; }

        public async Task<FaceReply> SendCommandAsync(FaceCommandId command, byte[] payload = null, int timeoutMs = 2000)
        {
            return await SendCommandInternalAsync(command, payload, timeoutMs, true).ConfigureAwait(false);
        }

        public async Task<FaceReply> SendCommandAllowFailureAsync(FaceCommandId command, byte[] payload = null, int timeoutMs = 2000)
        {
            return await SendCommandInternalAsync(command, payload, timeoutMs, false).ConfigureAwait(false);
        }

        private async Task<FaceReply> SendCommandInternalAsync(FaceCommandId command, byte[] payload, int timeoutMs, bool throwOnFailure)
        {
            ThrowIfDisposed();
            // Checked before taking the gate, so a refused command throws without waiting for or
            // blocking other callers.
            FaceLicenseManager.VerifyCommandOrThrow(command, transport);
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                CurrentCommand = command;
                var tcs = new TaskCompletionSource<FaceReply>();
                // Pending is set before Send so a reply arriving at once on the receive side
                // already finds its waiter.
                lock (pendingLock)
                {
                    pendingCommandId = command;
                    pending = tcs;
                }

                byte[] raw = FacePacketBuilder.Build(command, payload);
                OnRawLog?.Invoke("TX:" + HexText(raw));
                transport.Send(raw);

                // Races the reply against a timer; the reply can also end canceled through
                // CancelPendingCommand, and awaiting it below then throws.
                Task completed = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)).ConfigureAwait(false);
                if (!ReferenceEquals(completed, tcs.Task))
                {
                    lock (pendingLock)
                    {
                        // Clears pending only if it still belongs to this call, leaving any newer
                        // waiter untouched.
                        if (ReferenceEquals(pending, tcs))
                            pending = null;
                    }

                    throw new TimeoutException($"{command} timed out after {timeoutMs}ms.");
                }

                FaceReply reply = await tcs.Task.ConfigureAwait(false);
                // In allow-failure mode a non-success reply is returned for the caller to inspect.
                if (throwOnFailure && !reply.Success)
                    throw new FaceCommandException(reply.ResultCode, FaceProtocolEncoding.ResultMessage(reply.ResultCode));

                return reply;
            }
            finally
            {
                // Runs on success, timeout and failure alike, so the gate is released for the next
                // caller.
                CurrentCommand = null;
                gate.Release();
            }
        }

        public async Task<FaceReply> SendChunkedCommandAsync(FaceCommandId command, byte[] initialPayload, byte[] data, int mtu, Action<int, int> onProgress = null, int timeoutMs = 10000)
        {
            return await SendChunkedCommandInternalAsync(command, initialPayload, data, mtu, onProgress, timeoutMs, true).ConfigureAwait(false);
        }

        public async Task<FaceReply> SendChunkedCommandAllowFailureAsync(FaceCommandId command, byte[] initialPayload, byte[] data, int mtu, Action<int, int> onProgress = null, int timeoutMs = 10000)
        {
            return await SendChunkedCommandInternalAsync(command, initialPayload, data, mtu, onProgress, timeoutMs, false).ConfigureAwait(false);
        }

        private async Task<FaceReply> SendChunkedCommandInternalAsync(FaceCommandId command, byte[] initialPayload, byte[] data, int mtu, Action<int, int> onProgress, int timeoutMs, bool throwOnFailure)
        {
            data = data ?? Array.Empty<byte>();
            // The first command carries initialPayload and each later one carries a data slice;
            // the gate is taken per command, not for the whole transfer.
            FaceReply initial = throwOnFailure
                ? await SendCommandAsync(command, initialPayload, timeoutMs).ConfigureAwait(false)
                : await SendCommandAllowFailureAsync(command, initialPayload, timeoutMs).ConfigureAwait(false);
            // Only reachable in allow-failure mode, since the throwing path raises on failure; a
            // failed step stops the transfer and is returned.
            if (!initial.Success)
                return initial;
            int offset = 0;
            ushort index = 1;
            FaceReply last = initial;
            while (offset < data.Length)
            {
                // Each payload is a two-byte big-endian index starting at 1, followed by up to mtu
                // bytes. For example, 250 bytes with mtu 100 go as indexes 1, 2 and 3 carrying
                // 100, 100 and 50 bytes, reporting progress 100/250, 200/250 and 250/250.
                int size = Math.Min(mtu, data.Length - offset);
                var payload = new byte[size + 2];
                payload[0] = (byte)(index >> 8);
                payload[1] = (byte)(index & 0xff);
                Buffer.BlockCopy(data, offset, payload, 2, size);
                FaceReply reply = throwOnFailure
                    ? await SendCommandAsync(command, payload, timeoutMs).ConfigureAwait(false)
                    : await SendCommandAllowFailureAsync(command, payload, timeoutMs).ConfigureAwait(false);
                if (!reply.Success)
                    return reply;
                offset += size;
                index++;
                onProgress?.Invoke(offset, data.Length);
                last = reply;
            }

            // With empty or null data no chunk is sent and the initial reply is returned.
            return last;
        }

        public void InjectBytes(byte[] bytes)
        {
            // Uses the same parser instance as bytes coming from the transport.
            HandleBytes(bytes);
        }

        public void CancelPendingCommand()
        {
            lock (pendingLock)
            {
                // The waiting send then sees a canceled task instead of a timeout.
                pending?.TrySetCanceled();
                pending = null;
            }
        }

        private void HandleBytes(byte[] bytes)
        {
            OnRawLog?.Invoke("RX:" + HexText(bytes));
            foreach (FacePacket packet in parser.Push(bytes))
                HandlePacket(packet);
        }

        private void HandlePacket(FacePacket packet)
        {
            // Replies are raised as events before matching, so listeners see every reply,
            // including ones no command waits for.
            if (packet.MsgId == (byte)FaceMessageType.Reply)
            {
                var reply = FaceReply.FromPacket(packet);
                OnReplyReceived?.Invoke(reply);
                TryCompletePending(reply);
            }
            else if (packet.MsgId == (byte)FaceMessageType.Note)
            {
                OnNoteReceived?.Invoke(FaceNote.FromPacket(packet));
            }
            else
            {
                OnDataPacketReceived?.Invoke(packet);
            }
        }

        private void TryCompletePending(FaceReply reply)
        {
            TaskCompletionSource<FaceReply> completion = null;
            lock (pendingLock)
            {
                // A reply whose Mid differs from the pending command, or one arriving with nothing
                // pending, is dropped here.
                if (pending != null && reply.Mid == pendingCommandId)
                {
                    completion = pending;
                    pending = null;
                }
            }

            // Completed after leaving the lock, so the awaiting code never resumes while
            // pendingLock is held.
            completion?.TrySetResult(reply);
        }

        private static string HexText(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                return string.Empty;
            // For example, bytes 0x0A and 0xFF become "0A FF".
            return BitConverter.ToString(bytes).Replace("-", " ");
        }

        public void Dispose()
        {
            if (disposed)
                return;
            transport.OnBytesReceived -= HandleBytes;
            transport.OnError -= onErrorHandler;
            // Cancels any in-flight wait before the gate is disposed; a second Dispose call
            // returns at once.
            CancelPendingCommand();
            gate.Dispose();
            disposed = true;
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(FaceCommandService));
        }
    }
}
