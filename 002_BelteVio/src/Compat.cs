// .NET 8 members that net48, Polyfill and PolySharp lack, written once for this program in the
// style of Polyfill (C# 14 extension members; types under their .NET namespaces).
#nullable enable
namespace Polyfills
{
    using System.Security.Cryptography;
    using System.Text.RegularExpressions;

    static partial class Polyfill
    {
        extension(ECDsa target)
        {
            /// <summary>Imports a P-256 public key from SPKI PEM text ("BEGIN PUBLIC KEY").</summary>
            public void ImportFromPem(string pem)
            {
                var body = pem.Replace("-----BEGIN PUBLIC KEY-----", "").Replace("-----END PUBLIC KEY-----", "");
                var der = System.Convert.FromBase64String(body.Trim());
                // The SPKI of a P-256 key ends in the uncompressed point 0x04 || X || Y.
                if (der.Length < 65 || der[der.Length - 65] != 0x04)
                    throw new CryptographicException("unsupported public key");
                target.ImportParameters(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = der.Skip(der.Length - 64).Take(32).ToArray(), Y = der.Skip(der.Length - 32).ToArray() },
                });
            }

            /// <summary>Verifies a signature in the given format; a DER signature is converted to r || s first.</summary>
            public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat)
            {
                if (signatureFormat == DSASignatureFormat.Rfc3279DerSequence)
                {
                    var fixedField = DerToFixedField(signature, (target.KeySize + 7) / 8);
                    if (fixedField == null) return false;
                    signature = fixedField;
                }
                return target.VerifyData(data, signature, hashAlgorithm);
            }
        }

        /// <summary>SEQUENCE { INTEGER r, INTEGER s } to r || s, each padded to fieldSize; null when malformed.</summary>
        static byte[]? DerToFixedField(byte[] der, int fieldSize)
        {
            var pos = 0;
            if (!ReadHeader(der, ref pos, 0x30, out var seqLength) || pos + seqLength != der.Length) return null;
            var result = new byte[2 * fieldSize];
            for (var i = 0; i < 2; i++)
            {
                if (!ReadHeader(der, ref pos, 0x02, out var length) || pos + length > der.Length) return null;
                var value = der.Skip(pos).Take(length).SkipWhile(b => b == 0).ToArray();
                if (value.Length > fieldSize) return null;
                Array.Copy(value, 0, result, (i + 1) * fieldSize - value.Length, value.Length);
                pos += length;
            }
            return pos == der.Length ? result : null;
        }

        static bool ReadHeader(byte[] der, ref int pos, byte tag, out int length)
        {
            length = 0;
            if (pos + 2 > der.Length || der[pos++] != tag) return false;
            int first = der[pos++];
            if (first < 0x80) { length = first; return true; }
            var count = first & 0x7F;
            if (count is 0 or > 2 || pos + count > der.Length) return false;
            for (var i = 0; i < count; i++) length = (length << 8) | der[pos++];
            return true;
        }

        extension(MatchCollection target)
        {
            public IEnumerable<TResult> Select<TResult>(Func<Match, TResult> selector) => target.Cast<Match>().Select(selector);
        }

        extension(TextBox target)
        {
            /// <summary>Hint text drawn in the box while it is empty.</summary>
            public string PlaceholderText
            {
                get => Hints.TryGetValue(target, out var hint) ? hint.Text : "";
                set => Hints.GetValue(target, box => new CueBanner(box)).Text = value;
            }
        }

        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, CueBanner> Hints = new();

        /// <summary>Paints the hint after the box has painted itself (net48 and Mono draw none).</summary>
        sealed class CueBanner : NativeWindow
        {
            const int WM_PAINT = 0x000F;
            readonly TextBox _box;
            public string Text = "";

            public CueBanner(TextBox box)
            {
                _box = box;
                if (box.IsHandleCreated) AssignHandle(box.Handle);
                box.HandleCreated += (_, _) => AssignHandle(box.Handle);
                box.HandleDestroyed += (_, _) => ReleaseHandle();
                box.TextChanged += (_, _) => box.Invalidate();
            }

            protected override void WndProc(ref Message m)
            {
                base.WndProc(ref m);
                if (m.Msg != WM_PAINT || _box.TextLength > 0 || Text.Length == 0) return;
                using var g = _box.CreateGraphics();
                var color = BelteVio.UI.LogColors.Blend(_box.ForeColor, _box.BackColor, 0.5);
                TextRenderer.DrawText(g, Text, _box.Font, _box.ClientRectangle, color, _box.BackColor,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
    }
}

namespace System.Security.Cryptography
{
    enum DSASignatureFormat
    {
        IeeeP1363FixedFieldConcatenation,
        Rfc3279DerSequence,
    }
}

namespace System.Collections.Generic
{
    using System.Runtime.CompilerServices;

    sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
    {
        public static ReferenceEqualityComparer Instance { get; } = new();

        public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);

        public int GetHashCode(object? obj) => RuntimeHelpers.GetHashCode(obj!);
    }
}

namespace System.Threading
{
    using System.Threading.Tasks;

    /// <summary>Ticks every period; a tick missed while nobody waits completes the next wait at once.</summary>
    sealed class PeriodicTimer : IDisposable
    {
        readonly TimeSpan _period;
        readonly CancellationTokenSource _disposed = new();
        DateTime _next;

        public PeriodicTimer(TimeSpan period)
        {
            _period = period;
            _next = DateTime.UtcNow + period;
        }

        public async ValueTask<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default)
        {
            if (_disposed.IsCancellationRequested) return false;
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposed.Token);
            var wait = _next - DateTime.UtcNow;
            try
            {
                if (wait > TimeSpan.Zero) await Task.Delay(wait, linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return false;
            }
            cancellationToken.ThrowIfCancellationRequested();
            _next = DateTime.UtcNow + _period;
            return true;
        }

        public void Dispose() => _disposed.Cancel();
    }
}
