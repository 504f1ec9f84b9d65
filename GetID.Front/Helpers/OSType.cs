namespace LormeDor.iiko.Front.Biometric.Helpers
{
	/// <summary>
	/// Разрядность процесса, как её определяет OSHelper.Check
	/// </summary>
	public enum OSType
	{
		/// <summary>
		/// Being first, x64 is the default value of OSType.
		/// </summary>
		x64,
		x32
	}
}
