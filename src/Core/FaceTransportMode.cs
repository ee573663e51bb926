namespace Evtebex.SIM1.Face.Core
{
    /// <summary>
    /// 模块传输方式。
    /// </summary>
    public enum FaceTransportMode
    {
        /// <summary>
        /// 自动选择传输方式。
        /// </summary>
        Auto = 0,
        /// <summary>
        /// 强制使用串口。
        /// </summary>
        SerialPort = 1,
        /// <summary>
        /// 使用 Mock 传输。
        /// </summary>
        Mock = 3,
    }
}
