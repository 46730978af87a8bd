/*
 * Offers MD5.Create and ComputeHash like the framework class, hashing the whole buffer with
 * MD5Digest into the 16-byte digest.
 */
using Org.BouncyCastle.Crypto.Digests;

namespace Obritia.Utilities
{
    //手机类库没有MD5，仅手机工程编译：交给BouncyCastle的MD5Digest计算
    public class MD5
    {
        public static MD5 Create()
        {
            return new MD5();
        }

        public byte[] ComputeHash(byte[] buffer)
        {
            MD5Digest digest = new MD5Digest();
            digest.BlockUpdate(buffer, 0, buffer.Length);
            byte[] hash = new byte[digest.GetDigestSize()];
            digest.DoFinal(hash, 0);
            return hash;
        }
    }
}
