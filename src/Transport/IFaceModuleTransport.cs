/*
 * Byte transport contract: open, close and send raw bytes, receive bytes and errors through
 * events, and be driven by Tick calls.
 */
using System;

namespace Evtebex.SIM1.Face.Transport
{
    /// <summary>
    /// 传输层抽象：串口、Mock 或后续 BLE 都能接同一套桥接。
    /// </summary>
    public interface IFaceModuleTransport
    {
        bool IsOpen { get; }
        event Action<byte[]> OnBytesReceived;
        event Action<string> OnError;
        void Open();
        void Close();
        void Send(byte[] bytes);
        void Tick();
    }
}
