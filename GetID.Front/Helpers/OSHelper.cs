namespace LormeDor.iiko.Front.Biometric.Helpers
{
	using System;

	public static class OSHelper
	{
		/// <summary>
		/// Only a 32-bit process on 64-bit Windows sees PROCESSOR_ARCHITEW6432; every other process
		/// gets x32.
		/// </summary>
		public static OSType Check()
		{
			try
			{
				var is64BitProcessWOW6432 = !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"));
				if (is64BitProcessWOW6432) return OSType.x64; //это условие верно когда исполняемый exe файл является 32-bit процессом
																//и запущен на 64-bit OC Windows.
				return OSType.x32;
			}
			catch (Exception)
			{
				throw new Exception();
			}
		}
	}
}
