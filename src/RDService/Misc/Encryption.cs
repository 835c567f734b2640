/*
 * XORs each byte with the key character at the same index modulo the key length, so one call both
 * encrypts and decrypts; the string overload first takes the input's ASCII bytes.
 */
using System.Text;

namespace QuasaVo.RDService.Misc
{
    static class Encryption
    {
        public static string EncryptDecrypt(string toEncrypt)
        {
            return EncryptDecrypt(Encoding.ASCII.GetBytes(toEncrypt));
        }

        public static string EncryptDecrypt(byte[] szEncrypt)
        {
            const string chKey = "AaBbCcDdEeFfGgHhIiJjKkLlMmNnOoPpQqRrSsTtUuVvWwXxYyZz";
            var result = new byte[szEncrypt.Length];
            for (var i = 0; i < result.Length; i++)
            {
                result[i] = (byte)(szEncrypt[i] ^ chKey[i % chKey.Length]);
            }

            return Encoding.ASCII.GetString(result);
        }
    }
}
