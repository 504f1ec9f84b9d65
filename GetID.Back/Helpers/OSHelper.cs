/*
 * Reports the machine's bitness and whether an executable is 32-bit. Check reads
 * Environment.Is64BitOperatingSystem and returns null only on an exception. ExeType asks
 * kernel32's GetBinaryType through P/Invoke.
 */
using System;
using System.Runtime.InteropServices;

namespace LormeDor.iiko.Back.Plugins.Biometric.Helpers
{
    public class OSHelper
    {
        #region Check OS

        /// <summary>
        /// Lists only two of the values GetBinaryType can return; any other value falls to
        /// ExeType's default branch.
        /// </summary>
        public enum BinaryType : uint
        {
            SCS_32BIT_BINARY = 0, // A 32-bit Windows-based application

            SCS_64BIT_BINARY = 6, // A 64-bit Windows-based application.
        }

        public enum OSType
        {
            x64,
            x32
        }

        // Определение типа исполняемого файла
        [DllImport("kernel32.dll")]
        public static extern bool GetBinaryType(
            string lpApplicationName,
            out OSHelper.BinaryType lpBinaryType);

        /// <summary>
        /// Определяет ОС которая установлена на устройстве
        /// </summary>
        /// <returns>результат проверки OSType</returns>
        public static OSHelper.OSType? Check()
        {
            try
            {
                bool  is64Bit = Environment.Is64BitOperatingSystem;
                if (is64Bit)
                    return OSHelper.OSType.x64;
                return OSHelper.OSType.x32;
            }
            catch(Exception e)
            {
                NLogger.Log.Error(e);
                return null;
            }
        }

        public static bool ExeType(string ExeFilePath)
        {
            // Returns true only for a 32-bit Windows binary. A failed call, a 64-bit binary and
            // any other type all give false, so false alone does not say which case occurred.
            BinaryType binaryType;

            bool success = GetBinaryType(ExeFilePath, out binaryType);
            if (!success) return false;

            switch (binaryType)
            {
                case BinaryType.SCS_32BIT_BINARY:
                    return true;
                case BinaryType.SCS_64BIT_BINARY:
                    return false;
                default:
                    return false;
            }
        }
        #endregion
    }
}
