namespace LormeDor.Biometric.ApiClient.Models
{
    // Names that the plugins use for one and the same value share it:
    // a value written under one name is read under the other.
    public enum BiometricType
    {
        Finger = 1,
        Fingerprint = Finger,
        Face = 2
    }

    public enum ControllerModelEnum
    {
        VirtualController = 0,
        ZK = 1,
        ZK_Fingerprint = ZK,
        Hikvision = 2,
        Hikvision_DS_K1T671 = Hikvision,
        HikvisionFaceDevice = Hikvision,
        DS_K1T804Series = Hikvision,
        Terminal = Hikvision
    }

    public enum WorkingMode
    {
        Common = 0,
        NotLocked = 1,
        MultipleDirections = 2
    }

    // Role mode: time control, or the main (doc flow) mode without time control.
    // The Back modes grid shows Enum.GetNames and picks Items[(int)Mode - 1].
    public enum Mode
    {
        Control = 1,
        Main = 2,
        DocFlow = Main
    }

    public enum BiometricEventType
    {
        OpenAttendance = 1,
        CloseAttendance = 2,
        FailedToSend = 3
    }

    // iiko licence module id: the plugins cast their module ids to License
    public enum License
    {
    }
}
