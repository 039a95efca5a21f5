namespace BelteVio.Services
{
	public enum LogLevel
	{
		/// <summary>
		/// Numbered by declaration order, so Success ranks above Error in numeric comparisons.
		/// </summary>
		Debug,
		Info,
		Warn,
		Error,
		Success
	}
}
