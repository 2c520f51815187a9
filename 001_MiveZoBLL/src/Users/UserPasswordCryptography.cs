/*
 * Converts stored passwords between plain text and a reversible encoded form. Each ISO-8859-1 byte
 * is XORed with one key byte and written as two uppercase hex digits. A flag string stored beside
 * the password says whether it is encoded, and ResolveStoredPassword reads that flag to decide
 * whether to decode the value or return it as is. Decoding also accepts an older form where the
 * XORed bytes were kept as raw characters.
 */
using System;
using System.Text;

namespace MiveZo.BLL.Users
{
    public static class UserPasswordCryptography
    {
        public const string EncryptKey = "ENCRYPTION_KEY_PLACEHOLD";

        /// <summary>
        /// Written next to an encoded password and compared after trimming and without regard to
        /// case, so " encryption=yes " also counts.
        /// </summary>
        public const string EncryptionFlag = "Encryption=Yes";

        /// <summary>
        /// A single-byte encoding maps each character to exactly one byte, so byte and character
        /// counts match; characters it cannot represent do not survive encoding.
        /// </summary>
        private static readonly Encoding PasswordEncoding =
            Encoding.GetEncoding("ISO-8859-1");

        public static bool IsPasswordEncrypted(string reserved1)
        {
            return string.Equals(
                (reserved1 ?? "").Trim(),
                EncryptionFlag,
                StringComparison.OrdinalIgnoreCase);
        }

        public static string EncryptPassword(string plainPassword)
        {
            if (plainPassword == null)
            {
                plainPassword = "";
            }

            byte[] plainBytes = PasswordEncoding.GetBytes(plainPassword);
            if (plainBytes.Length == 0)
            {
                return "";
            }

            // The key byte depends only on the length of EncryptKey, not its characters, and
            // DecryptPassword derives it the same way so values round-trip.
            byte encryptKey =
                (byte)(((EncryptKey.Length / 2) * (EncryptKey.Length - 2)) & 0xFF);

            StringBuilder encrypted = new StringBuilder(plainBytes.Length * 2);
            for (int i = 0; i < plainBytes.Length; i++)
            {
                // Each byte becomes exactly two hex digits, so a 3-character password yields a
                // 6-character result.
                encrypted.AppendFormat("{0:X2}", (byte)(plainBytes[i] ^ encryptKey));
            }

            return encrypted.ToString();
        }

        public static string DecryptPassword(string encryptedPassword)
        {
            if (encryptedPassword == null)
            {
                encryptedPassword = "";
            }

            int length = encryptedPassword.Length;
            if (length == 0)
            {
                return "";
            }

            byte encryptKey =
                (byte)(((EncryptKey.Length / 2) * (EncryptKey.Length - 2)) & 0xFF);

            // An odd length or any non-hex character rules out output of EncryptPassword, so such
            // values go to the raw-byte path below.
            bool isHex = (length % 2 == 0);
            if (isHex)
            {
                for (int i = 0; i < length; i++)
                {
                    char c = encryptedPassword[i];
                    if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f')))
                    {
                        isHex = false;
                        break;
                    }
                }
            }

            if (isHex)
            {
                int byteCount = length / 2;
                byte[] cipher = new byte[byteCount];
                for (int i = 0; i < byteCount; i++)
                {
                    // The fallback of 0 in HexNibble is not reached here, because every character
                    // was checked above.
                    int high = HexNibble(encryptedPassword[i * 2]);
                    int low = HexNibble(encryptedPassword[i * 2 + 1]);
                    cipher[i] = (byte)(((high << 4) | low) ^ encryptKey);
                }

                return PasswordEncoding.GetString(cipher);
            }

            // Legacy fallback: stored as raw ISO-8859-1 encrypted bytes.
            byte[] legacyBytes = PasswordEncoding.GetBytes(encryptedPassword);
            byte[] legacyPlain = new byte[legacyBytes.Length];
            // XOR is its own inverse, so applying the same key byte again restores the original
            // bytes.
            for (int i = 0; i < legacyBytes.Length; i++)
            {
                legacyPlain[i] = (byte)(legacyBytes[i] ^ encryptKey);
            }

            return PasswordEncoding.GetString(legacyPlain);
        }

        /// <summary>
        /// A null stored value becomes empty in both cases; only a flagged value is decoded.
        /// </summary>
        public static string ResolveStoredPassword(string storedPassword, string reserved1)
        {
            if (storedPassword == null)
            {
                storedPassword = "";
            }

            if (!(IsPasswordEncrypted(reserved1)))
            {
                return storedPassword;
            }

            return DecryptPassword(storedPassword);
        }

        private static int HexNibble(char c)
        {
            if (c >= '0' && c <= '9')
            {
                return (c - '0');
            }

            if (c >= 'A' && c <= 'F')
            {
                return (c - 'A') + 10;
            }

            if (c >= 'a' && c <= 'f')
            {
                return (c - 'a') + 10;
            }

            return 0;
        }
    }
}
