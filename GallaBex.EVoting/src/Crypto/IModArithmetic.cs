using System.Numerics;
using System.Threading.Tasks;

namespace GallaBex.EVoting.Crypto
{
    /// <summary>
    /// 剰余演算プリミティブのポート。
    /// </summary>
    public interface IModArithmetic
    {
        /// <summary>value^exponent mod modulus</summary>
        Task<BigInteger> PowAsync(BigInteger value, BigInteger exponent, BigInteger modulus);

        /// <summary>value^-1 mod modulus</summary>
        Task<BigInteger> InverseAsync(BigInteger value, BigInteger modulus);
    }
}
