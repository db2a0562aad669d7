using System.Threading.Tasks;

namespace GallaBex.EVoting.Crypto
{
    /// <summary>
    /// 認証付き暗号（AES-256-GCM）ポート。
    ///
    /// 規約:
    /// - 鍵は 32 バイト（AES-256）、nonce は 12 バイト（GCM 標準）を想定。
    /// </summary>
    public interface IAeadCipher
    {
        /// <summary>AES-256-GCM で暗号化し、(ciphertext, tag) を返す。</summary>
        Task<(byte[] Ciphertext, byte[] Tag)> EncryptAsync(byte[] key, byte[] nonce, byte[] plain);
    }
}
