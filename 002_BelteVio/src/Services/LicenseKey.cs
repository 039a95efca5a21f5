namespace BelteVio.Services
{
	internal static class LicenseKey
	{
		/// <summary>
		/// Public key only, as PEM text; the \n separators keep the header, body and footer on
		/// separate lines.
		/// </summary>
		public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEyKiQ6KxSzh9Zy/35ZUNv4XY5Gqe9\nArBlKXaZLf1pgYF1qLkfKAaeb/X3Bn7gUkpN5e5FvSBdVS0bc7d6m89F1w==\n-----END PUBLIC KEY-----";
	}
}
