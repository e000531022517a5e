/*
 * XORs every byte of a file's contents or of a caller's buffer with the character 'a', in place;
 * since XOR with the same byte undoes itself, running it twice restores the original data.
 */
namespace velneRex.Encrypter
{
    public static class Encrypter
    {
        #region Crypt Methods

        public static bool CryptFile(string file)
        {
            if (!System.IO.File.Exists(file))
                return false;

            var buffer = System.IO.File.ReadAllBytes(file);

            if (!Crypt(buffer))
                return false;

            System.IO.File.WriteAllBytes(file, buffer);
            return true;
        }

        public static bool CryptBuffer(byte[] buffer)
        {
            return Crypt(buffer);
        }

        #endregion Crypt Methods

        #region Core

        private static bool Crypt(byte[] buffer)
        {
            // Empty input reports failure, so an empty file is never rewritten.
            if (buffer.Length == 0)
                return false;

            for (int i = 0; i < buffer.Length; i++)
                buffer[i] ^= (byte)'a';

            return true;
        }

        #endregion Core
    }
}
