using System.Security.Cryptography;

namespace user
{
    /// <summary>
    /// The content hash the client and the server compare files by: SHA-1 over the bytes, fed
    /// block by block.
    /// </summary>
    public class GITHash : HashAlgorithm
    {
        readonly SHA1 mSha = SHA1.Create();

        public GITHash()
        {
            HashSizeValue = 160;
        }

        public override void Initialize()
        {
            mSha.Initialize();
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            mSha.TransformBlock(array, ibStart, cbSize, null, 0);
        }

        protected override byte[] HashFinal()
        {
            mSha.TransformFinalBlock(new byte[0], 0, 0);
            return mSha.Hash;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                mSha.Dispose();
            base.Dispose(disposing);
        }
    }
}
