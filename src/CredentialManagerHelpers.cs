/*
 * Formats byte arrays as lowercase, space-separated hex for certificate searches. For example,
 * {0x0A, 0xFF} gives "0a ff", and the reversed variant gives "ff 0a".
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace DRARORO.ALM.CredentialManager
{
    class CredentialManagerHelpers
    {
        internal static string ByteArrayReversedToHexString(byte[] ba)
        {
            var newVal = ba.Reverse().ToArray();
            return BitConverter.ToString(newVal).Replace("-", " ").ToLower();
        }

        internal static string ByteArrayToHexString(byte[] ba)
        {
            return BitConverter.ToString(ba).Replace("-", " ").ToLower();
        }
    }
}
