using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Schedulr;

/// <summary>
/// .NET 8 members the code calls that neither net48 nor the Polyfill package supply.
/// </summary>
internal static class Compat
{
    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }

    extension(Environment)
    {
        public static long TickCount64 => Environment.TickCount & 0xFFFFFFFFL;
    }

    extension(TextBox box)
    {
        // The cue banner is a Windows edit-control feature; elsewhere the box simply shows none.
        public string PlaceholderText
        {
            set => box.HandleCreated += (_, _) =>
            {
                try { SendMessage(box.Handle, 0x1501, (IntPtr)1, value); }
                catch { }
            };
        }
    }

    extension(ECDsa ecdsa)
    {
        /// <summary>Imports a P-256 SubjectPublicKeyInfo: SEQUENCE { AlgorithmIdentifier, BIT STRING 04|X|Y }.</summary>
        public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
        {
            int pos = 0;
            int outerEnd = ReadHeader(source, ref pos, 0x30);
            int algEnd = ReadHeader(source, ref pos, 0x30);
            pos = algEnd;
            int bitsEnd = ReadHeader(source, ref pos, 0x03);
            if (bitsEnd - pos != 66 || source[pos] != 0 || source[pos + 1] != 0x04)
                throw new CryptographicException("Only uncompressed P-256 public keys are supported.");
            ecdsa.ImportParameters(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = source.Slice(pos + 2, 32).ToArray(), Y = source.Slice(pos + 34, 32).ToArray() }
            });
            bytesRead = outerEnd;
        }
    }

    // Reads a DER tag and length at pos, leaves pos at the contents and returns where they end.
    private static int ReadHeader(ReadOnlySpan<byte> data, ref int pos, byte tag)
    {
        if (data[pos++] != tag) throw new CryptographicException("Unexpected DER tag.");
        int len = data[pos++];
        if (len >= 0x80)
        {
            int count = len & 0x7F;
            len = 0;
            while (count-- > 0) len = (len << 8) | data[pos++];
        }
        if (pos + len > data.Length) throw new CryptographicException("DER length exceeds the data.");
        return pos + len;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
}
