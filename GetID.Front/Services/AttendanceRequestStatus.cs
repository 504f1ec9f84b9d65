namespace LormeDor.iiko.Front.Biometric.Services
{
    /// <summary>
    /// Результат запроса на открытие/закрытие явки в iiko
    /// </summary>
    public enum AttendanceRequestStatus
    {
        /// <summary>
        /// NotificationService shows Opened and Closed as notices, the Alredy* values as warnings,
        /// and all others as errors.
        /// </summary>
        Opened,
        Closed,
        AlredyOpened,
        AlredyClosed,
        NotOpened,
        NotClosed,
        UnknownError
    }
}
