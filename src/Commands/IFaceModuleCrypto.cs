/*
 * Declares byte-array encryption and decryption, plus session-key generation from a seed4 and an
 * encKey16 array.
 */
namespace Evtebex.SIM1.Face.Commands
{
    /// <summary>
    /// 协议数据加解密与会话密钥生成接口。
    /// </summary>
    public interface IFaceModuleCrypto
    {
        byte[] Encrypt(byte[] plainBytes);
        byte[] Decrypt(byte[] encryptedBytes);
        byte[] GenerateSessionKey(byte[] seed4, byte[] encKey16);
    }
}
