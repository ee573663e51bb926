/*
 * Owns one module session. Open takes the configured transport, or builds one from the mode
 * settings. It then creates a single FaceCommandService over that transport and gives it to every
 * service property, which stay unset until Open runs. Update ticks the transport each frame.
 * HandleNote turns notes into the ready signal and the typed events. CloseAsync stops auto-verify
 * if it was started, then disposes the command service and closes the transport.
 */
using System;
using System.Threading.Tasks;
using Evtebex.SIM1.Face.Commands;
using Evtebex.SIM1.Face.Models;
using Evtebex.SIM1.Face.Protocol;
using Evtebex.SIM1.Face.Transport;
using UnityEngine;

namespace Evtebex.SIM1.Face.Core
{
    /// <summary>
    /// SI-M1 人脸模组入口：打开传输、每帧驱动传输、持有各命令服务，并在主线程分发模组通知。
    /// </summary>
    public sealed class FaceModuleManager : MonoBehaviour
    {
        public FaceTransportMode TransportMode = FaceTransportMode.Auto;
        public bool UseMockInEditor = true;
        public string PortName = "COM3";
        public int BaudRate = 115200;

        /// <summary>
        /// This field is not cleared by Open, so every later Open reuses the same transport object
        /// instead of building one from the settings.
        /// </summary>
        private IFaceModuleTransport m_configuredTransport;
        private IFaceModuleTransport m_transport;
        private FaceCommandService m_commandService;
        /// <summary>
        /// Open replaces this with a fresh source, so a Ready from an earlier session cannot
        /// complete a later wait. A WaitReadyAsync started before Open watches the old task and can
        /// only time out.
        /// </summary>
        private TaskCompletionSource<bool> m_ready = new TaskCompletionSource<bool>();

        /// <summary>
        /// 每条通知都会触发；与下面两个事件一样在 Update 中、主线程上触发。
        /// </summary>
        public event Action<FaceNote> OnNoteReceived;
        public event Action<FaceFaceStateNote> OnFaceState;
        public event Action<FaceAutoVerifyResult> OnAutoVerifyResult;

        public FaceBasicService Basic { get; private set; }
        public FaceVerifyService Verify { get; private set; }
        public FaceEnrollmentService Enrollment { get; private set; }
        public FaceUserService Users { get; private set; }
        public FaceQrCodeService QrCode { get; private set; }
        public FaceImageService Images { get; private set; }
        public FaceFeatureService Features { get; private set; }
        public FaceUvcService Uvc { get; private set; }
        public FaceEncryptionService Encryption { get; private set; }

        public bool IsAutoVerifyEnabled { get; private set; }

        /// <summary>
        /// 下次 Open 使用此传输，而不是按设置创建。
        /// </summary>
        public void ConfigureTransport(IFaceModuleTransport transport)
        {
            m_configuredTransport = transport;
        }

        public void Configure(bool useMockInEditor, string portName, int baudRate)
        {
            UseMockInEditor = useMockInEditor;
            PortName = portName;
            BaudRate = baudRate;
        }

        public void Open()
        {
            IFaceModuleTransport transport = m_configuredTransport ?? CreateTransport();
            // The transport is opened before any field is assigned. If Open throws, the manager
            // keeps its previous transport and services.
            transport.Open();

            m_transport = transport;
            m_ready = new TaskCompletionSource<bool>();
            m_commandService = new FaceCommandService(transport);
            m_commandService.OnNoteReceived += HandleNote;
            m_commandService.OnError += FaceModuleLogger.Error;
            Basic = new FaceBasicService(m_commandService);
            Verify = new FaceVerifyService(m_commandService);
            Enrollment = new FaceEnrollmentService(m_commandService);
            Users = new FaceUserService(m_commandService);
            QrCode = new FaceQrCodeService(m_commandService);
            Images = new FaceImageService(m_commandService);
            Features = new FaceFeatureService(m_commandService);
            Uvc = new FaceUvcService(m_commandService);
            Encryption = new FaceEncryptionService(m_commandService);
        }

        private IFaceModuleTransport CreateTransport()
        {
            // The mock is used when the mode is Mock, or when the mode is Auto and UseMockInEditor
            // is set while running in the editor. Any other case, including Auto in a player,
            // opens the serial port with PortName and BaudRate.
            bool useMock = TransportMode == FaceTransportMode.Mock
                || (TransportMode == FaceTransportMode.Auto && UseMockInEditor && Application.isEditor);
            return useMock ? new MockFaceModuleTransport() : new SerialPortTransport(PortName, BaudRate);
        }

        private void Update()
        {
            // m_transport is null before Open and after Close, so no frame touches a transport
            // then.
            m_transport?.Tick();
        }

        private void HandleNote(FaceNote note)
        {
            // TrySetResult ignores a second Ready. FaceState and AutoVerify notes raise their
            // typed event first. Every note, including those two, is then raised again through
            // OnNoteReceived.
            switch (note.Nid)
            {
                case FaceNoteId.Ready:
                    m_ready.TrySetResult(true);
                    break;
                case FaceNoteId.FaceState:
                    OnFaceState?.Invoke(FaceFaceStateNote.FromNote(note));
                    break;
                case FaceNoteId.AutoVerify:
                    OnAutoVerifyResult?.Invoke(FaceAutoVerifyResult.FromNote(note));
                    break;
            }

            OnNoteReceived?.Invoke(note);
        }

        /// <summary>
        /// Open 之后收到 Ready 通知（或状态探测为 Standby）即完成，超时抛出 TimeoutException。
        /// </summary>
        public async Task WaitReadyAsync(int timeoutMs)
        {
            Task ready = m_ready.Task;
            // The task captured at the start of the call is the one awaited, so a later Open does
            // not affect a wait already in progress.
            if (await Task.WhenAny(ready, Task.Delay(timeoutMs)) != ready)
            {
                throw new TimeoutException("模组在 " + timeoutMs + "ms 内未就绪");
            }
        }

        public async Task<FaceModuleStatus> ProbeReadyByStatusAsync()
        {
            FaceModuleStatus status = await Basic.GetStatusAsync();
            if (status == FaceModuleStatus.Standby)
            {
                // Completes the same source a Ready note would, so a pending WaitReadyAsync
                // finishes as soon as the probe sees Standby.
                m_ready.TrySetResult(true);
            }

            return status;
        }

        public Task<FaceAutoVerifyControlResult> StartAutoVerifyAsync(byte timeout)
        {
            return SetAutoVerifyAsync(true, timeout);
        }

        public Task<FaceAutoVerifyControlResult> StopAutoVerifyAsync(byte timeout)
        {
            return SetAutoVerifyAsync(false, timeout);
        }

        private async Task<FaceAutoVerifyControlResult> SetAutoVerifyAsync(bool enable, byte timeout)
        {
            FaceReply reply = await Verify.AutoVerifyAsync(enable, timeout);
            // The flag is set once any reply arrives, whatever its result code. If AutoVerifyAsync
            // throws, the flag keeps its old value.
            IsAutoVerifyEnabled = enable;
            return FaceAutoVerifyControlResult.FromReply(reply, enable);
        }

        /// <summary>
        /// 取消正在等待应答的命令（调用方收到取消），再发送 FaceReset。
        /// </summary>
        public Task<FaceReply> StopFaceOperationAsync()
        {
            m_commandService.CancelPendingCommand();
            return Basic.FaceResetAsync();
        }

        public void SendRawBytes(byte[] bytes)
        {
            // This throws both before Open and after CloseAsync, since both leave m_transport
            // null.
            if (m_transport == null)
            {
                throw new InvalidOperationException("模组未打开");
            }

            m_transport.Send(bytes);
        }

        public async Task CloseAsync()
        {
            try
            {
                // Stopping uses a timeout of 0. The finally block disposes the command service and
                // closes the transport even when the stop throws, and that exception still reaches
                // the caller afterwards.
                if (IsAutoVerifyEnabled)
                {
                    await StopAutoVerifyAsync(0);
                }
            }
            finally
            {
                m_commandService?.Dispose();
                m_transport?.Close();
                m_transport = null;
            }
        }

        public async Task ShutdownAsync()
        {
            // If the reset throws, CloseAsync is not reached and the transport stays open.
            await StopFaceOperationAsync();
            await CloseAsync();
        }
    }
}
