namespace LormeDor.iiko.Back.Plugins.Biometric.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("LormeDor.iiko.Back.Plugins.Biometric.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string AcsAuthorizationError {
            get {
                return ResourceManager.GetString("AcsAuthorizationError", resourceCulture);
            }
        }
        
        public static string AcsConnectionSuccessful {
            get {
                return ResourceManager.GetString("AcsConnectionSuccessful", resourceCulture);
            }
        }
        
        public static string AcsServerConnectionStatusLabel {
            get {
                return ResourceManager.GetString("AcsServerConnectionStatusLabel", resourceCulture);
            }
        }
        
        public static string AddNewServerChain {
            get {
                return ResourceManager.GetString("AddNewServerChain", resourceCulture);
            }
        }
        
        public static string AttendanceAlreadyClose {
            get {
                return ResourceManager.GetString("AttendanceAlreadyClose", resourceCulture);
            }
        }
        
        public static string AttendanceAlreadyOpen {
            get {
                return ResourceManager.GetString("AttendanceAlreadyOpen", resourceCulture);
            }
        }
        
        public static string AttendanceClosed {
            get {
                return ResourceManager.GetString("AttendanceClosed", resourceCulture);
            }
        }
        
        public static string Card {
            get {
                return ResourceManager.GetString("Card", resourceCulture);
            }
        }
        
        public static string Chain {
            get {
                return ResourceManager.GetString("Chain", resourceCulture);
            }
        }
        
        public static string ChainNumber {
            get {
                return ResourceManager.GetString("ChainNumber", resourceCulture);
            }
        }
        
        public static string CheckConnection {
            get {
                return ResourceManager.GetString("CheckConnection", resourceCulture);
            }
        }
        
        public static string CheckInternetConnection {
            get {
                return ResourceManager.GetString("CheckInternetConnection", resourceCulture);
            }
        }
        
        public static string CloseAttendance {
            get {
                return ResourceManager.GetString("CloseAttendance", resourceCulture);
            }
        }
        
        public static string CloseAttendanceText {
            get {
                return ResourceManager.GetString("CloseAttendanceText", resourceCulture);
            }
        }
        
        public static string CloseAttendancesAsOpened {
            get {
                return ResourceManager.GetString("CloseAttendancesAsOpened", resourceCulture);
            }
        }
        
        public static string CloseAttendancesByWorkHours {
            get {
                return ResourceManager.GetString("CloseAttendancesByWorkHours", resourceCulture);
            }
        }
        
        public static string CloseContent {
            get {
                return ResourceManager.GetString("CloseContent", resourceCulture);
            }
        }
        
        public static string Connect {
            get {
                return ResourceManager.GetString("Connect", resourceCulture);
            }
        }
        
        public static string ConnectedToChain {
            get {
                return ResourceManager.GetString("ConnectedToChain", resourceCulture);
            }
        }
        
        public static string ConnectionStatus {
            get {
                return ResourceManager.GetString("ConnectionStatus", resourceCulture);
            }
        }
        
        public static string ConnectionStatusError {
            get {
                return ResourceManager.GetString("ConnectionStatusError", resourceCulture);
            }
        }
        
        public static string ConnectionStatusOk {
            get {
                return ResourceManager.GetString("ConnectionStatusOk", resourceCulture);
            }
        }
        
        public static string ConnectionStatusUnknown {
            get {
                return ResourceManager.GetString("ConnectionStatusUnknown", resourceCulture);
            }
        }
        
        public static string Delete {
            get {
                return ResourceManager.GetString("Delete", resourceCulture);
            }
        }
        
        public static string DeleteDevice {
            get {
                return ResourceManager.GetString("DeleteDevice", resourceCulture);
            }
        }
        
        public static string DeleteEmployeeFP {
            get {
                return ResourceManager.GetString("DeleteEmployeeFP", resourceCulture);
            }
        }
        
        public static string Deleting {
            get {
                return ResourceManager.GetString("Deleting", resourceCulture);
            }
        }
        
        public static string DeviceConnected {
            get {
                return ResourceManager.GetString("DeviceConnected", resourceCulture);
            }
        }
        
        public static string DeviceNo {
            get {
                return ResourceManager.GetString("DeviceNo", resourceCulture);
            }
        }
        
        public static string Devices {
            get {
                return ResourceManager.GetString("Devices", resourceCulture);
            }
        }
        
        public static string Dismiss {
            get {
                return ResourceManager.GetString("Dismiss", resourceCulture);
            }
        }
        
        public static string Employee {
            get {
                return ResourceManager.GetString("Employee", resourceCulture);
            }
        }
        
        public static string EmployeeInScaner {
            get {
                return ResourceManager.GetString("EmployeeInScaner", resourceCulture);
            }
        }
        
        public static string EmployeeName {
            get {
                return ResourceManager.GetString("EmployeeName", resourceCulture);
            }
        }
        
        public static string Employees {
            get {
                return ResourceManager.GetString("Employees", resourceCulture);
            }
        }
        
        public static string EnrollSuc {
            get {
                return ResourceManager.GetString("EnrollSuc", resourceCulture);
            }
        }
        
        public static string Enrolled {
            get {
                return ResourceManager.GetString("Enrolled", resourceCulture);
            }
        }
        
        public static string ErrorAddChainServer {
            get {
                return ResourceManager.GetString("ErrorAddChainServer", resourceCulture);
            }
        }
        
        public static string ErrorRegister {
            get {
                return ResourceManager.GetString("ErrorRegister", resourceCulture);
            }
        }
        
        public static string ErrorSend {
            get {
                return ResourceManager.GetString("ErrorSend", resourceCulture);
            }
        }
        
        public static string FP {
            get {
                return ResourceManager.GetString("FP", resourceCulture);
            }
        }
        
        public static string FailApi {
            get {
                return ResourceManager.GetString("FailApi", resourceCulture);
            }
        }
        
        public static string FailClosedAttendanceText {
            get {
                return ResourceManager.GetString("FailClosedAttendanceText", resourceCulture);
            }
        }
        
        public static string FailOpenedAttendanceText {
            get {
                return ResourceManager.GetString("FailOpenedAttendanceText", resourceCulture);
            }
        }
        
        public static string FailReg {
            get {
                return ResourceManager.GetString("FailReg", resourceCulture);
            }
        }
        
        public static string FingerPressText {
            get {
                return ResourceManager.GetString("FingerPressText", resourceCulture);
            }
        }
        
        public static string FingerTextLabel {
            get {
                return ResourceManager.GetString("FingerTextLabel", resourceCulture);
            }
        }
        
        public static string FrontSettings {
            get {
                return ResourceManager.GetString("FrontSettings", resourceCulture);
            }
        }
        
        public static string IgnorePassword {
            get {
                return ResourceManager.GetString("IgnorePassword", resourceCulture);
            }
        }
        
        public static string IikoAuthorizationFailed {
            get {
                return ResourceManager.GetString("IikoAuthorizationFailed", resourceCulture);
            }
        }
        
        public static string IikoAuthorizationSuccessful {
            get {
                return ResourceManager.GetString("IikoAuthorizationSuccessful", resourceCulture);
            }
        }
        
        public static string IikoLogin {
            get {
                return ResourceManager.GetString("IikoLogin", resourceCulture);
            }
        }
        
        public static string IikoLoginRegistation {
            get {
                return ResourceManager.GetString("IikoLoginRegistation", resourceCulture);
            }
        }
        
        public static string IikoPassword {
            get {
                return ResourceManager.GetString("IikoPassword", resourceCulture);
            }
        }
        
        public static string IikoPermissionDenied {
            get {
                return ResourceManager.GetString("IikoPermissionDenied", resourceCulture);
            }
        }
        
        public static string IikoServerError {
            get {
                return ResourceManager.GetString("IikoServerError", resourceCulture);
            }
        }
        
        public static string InBioChain {
            get {
                return ResourceManager.GetString("InBioChain", resourceCulture);
            }
        }
        
        public static string InBioServer {
            get {
                return ResourceManager.GetString("InBioServer", resourceCulture);
            }
        }
        
        public static string Ip {
            get {
                return ResourceManager.GetString("Ip", resourceCulture);
            }
        }
        
        public static string LicenseBack {
            get {
                return ResourceManager.GetString("LicenseBack", resourceCulture);
            }
        }
        
        public static string LicenseFace {
            get {
                return ResourceManager.GetString("LicenseFace", resourceCulture);
            }
        }
        
        public static string LicenseFront {
            get {
                return ResourceManager.GetString("LicenseFront", resourceCulture);
            }
        }
        
        public static string LicensesCountNotUpdated {
            get {
                return ResourceManager.GetString("LicensesCountNotUpdated", resourceCulture);
            }
        }
        
        public static string LicensesCountUpdated {
            get {
                return ResourceManager.GetString("LicensesCountUpdated", resourceCulture);
            }
        }
        
        public static string ListIpLabel {
            get {
                return ResourceManager.GetString("ListIpLabel", resourceCulture);
            }
        }
        
        public static string LoadTxt {
            get {
                return ResourceManager.GetString("LoadTxt", resourceCulture);
            }
        }
        
        public static string Login {
            get {
                return ResourceManager.GetString("Login", resourceCulture);
            }
        }
        
        public static string LoginError {
            get {
                return ResourceManager.GetString("LoginError", resourceCulture);
            }
        }
        
        public static string MaximumAttndanceDuration {
            get {
                return ResourceManager.GetString("MaximumAttndanceDuration", resourceCulture);
            }
        }
        
        public static string Mode {
            get {
                return ResourceManager.GetString("Mode", resourceCulture);
            }
        }
        
        public static string Monitoring {
            get {
                return ResourceManager.GetString("Monitoring", resourceCulture);
            }
        }
        
        public static string No {
            get {
                return ResourceManager.GetString("No", resourceCulture);
            }
        }
        
        public static string NoEmployee {
            get {
                return ResourceManager.GetString("NoEmployee", resourceCulture);
            }
        }
        
        public static string NotConnectedToChain {
            get {
                return ResourceManager.GetString("NotConnectedToChain", resourceCulture);
            }
        }
        
        public static string NotSelectedController {
            get {
                return ResourceManager.GetString("NotSelectedController", resourceCulture);
            }
        }
        
        public static string NumberOfAttempts {
            get {
                return ResourceManager.GetString("NumberOfAttempts", resourceCulture);
            }
        }
        
        public static string OfficeSettings {
            get {
                return ResourceManager.GetString("OfficeSettings", resourceCulture);
            }
        }
        
        public static string OpenAttendance {
            get {
                return ResourceManager.GetString("OpenAttendance", resourceCulture);
            }
        }
        
        public static string OpenAttendanceText {
            get {
                return ResourceManager.GetString("OpenAttendanceText", resourceCulture);
            }
        }
        
        public static string OpenContent {
            get {
                return ResourceManager.GetString("OpenContent", resourceCulture);
            }
        }
        
        public static string OpenedAttendanceText {
            get {
                return ResourceManager.GetString("OpenedAttendanceText", resourceCulture);
            }
        }
        
        public static string OpenedTime {
            get {
                return ResourceManager.GetString("OpenedTime", resourceCulture);
            }
        }
        
        public static string OrgName {
            get {
                return ResourceManager.GetString("OrgName", resourceCulture);
            }
        }
        
        public static string OrgNumber {
            get {
                return ResourceManager.GetString("OrgNumber", resourceCulture);
            }
        }
        
        public static string Password {
            get {
                return ResourceManager.GetString("Password", resourceCulture);
            }
        }
        
        public static string PasswordFieldMustNotBeEmpty {
            get {
                return ResourceManager.GetString("PasswordFieldMustNotBeEmpty", resourceCulture);
            }
        }
        
        public static string Position {
            get {
                return ResourceManager.GetString("Position", resourceCulture);
            }
        }
        
        public static string Press1 {
            get {
                return ResourceManager.GetString("Press1", resourceCulture);
            }
        }
        
        public static string Press2 {
            get {
                return ResourceManager.GetString("Press2", resourceCulture);
            }
        }
        
        public static string Press3 {
            get {
                return ResourceManager.GetString("Press3", resourceCulture);
            }
        }
        
        public static string ProductName {
            get {
                return ResourceManager.GetString("ProductName", resourceCulture);
            }
        }
        
        public static string RecentChanges {
            get {
                return ResourceManager.GetString("RecentChanges", resourceCulture);
            }
        }
        
        public static string RegisteringNewServer {
            get {
                return ResourceManager.GetString("RegisteringNewServer", resourceCulture);
            }
        }
        
        public static string Registration {
            get {
                return ResourceManager.GetString("Registration", resourceCulture);
            }
        }
        
        public static string Save {
            get {
                return ResourceManager.GetString("Save", resourceCulture);
            }
        }
        
        public static string SaveLogin {
            get {
                return ResourceManager.GetString("SaveLogin", resourceCulture);
            }
        }
        
        public static string SavedToDesktop {
            get {
                return ResourceManager.GetString("SavedToDesktop", resourceCulture);
            }
        }
        
        public static string ServerAddress {
            get {
                return ResourceManager.GetString("ServerAddress", resourceCulture);
            }
        }
        
        public static string ServerNotReg {
            get {
                return ResourceManager.GetString("ServerNotReg", resourceCulture);
            }
        }
        
        public static string ServerRegSuccessfully {
            get {
                return ResourceManager.GetString("ServerRegSuccessfully", resourceCulture);
            }
        }
        
        public static string ServerRegistration {
            get {
                return ResourceManager.GetString("ServerRegistration", resourceCulture);
            }
        }
        
        public static string ServerUrlExample {
            get {
                return ResourceManager.GetString("ServerUrlExample", resourceCulture);
            }
        }
        
        public static string ServerСonnection {
            get {
                return ResourceManager.GetString("ServerСonnection", resourceCulture);
            }
        }
        
        public static string SettingUpModes {
            get {
                return ResourceManager.GetString("SettingUpModes", resourceCulture);
            }
        }
        
        public static string SettingsApplied {
            get {
                return ResourceManager.GetString("SettingsApplied", resourceCulture);
            }
        }
        
        public static string Status {
            get {
                return ResourceManager.GetString("Status", resourceCulture);
            }
        }
        
        public static string Submit {
            get {
                return ResourceManager.GetString("Submit", resourceCulture);
            }
        }
        
        public static string SynchronizationMinutesCount {
            get {
                return ResourceManager.GetString("SynchronizationMinutesCount", resourceCulture);
            }
        }
        
        public static string Threshold {
            get {
                return ResourceManager.GetString("Threshold", resourceCulture);
            }
        }
        
        public static string TimeControlCheckBox {
            get {
                return ResourceManager.GetString("TimeControlCheckBox", resourceCulture);
            }
        }
        
        public static string TimeControlTabPageTitle {
            get {
                return ResourceManager.GetString("TimeControlTabPageTitle", resourceCulture);
            }
        }
        
        public static string TimeSettings {
            get {
                return ResourceManager.GetString("TimeSettings", resourceCulture);
            }
        }
        
        public static string Title {
            get {
                return ResourceManager.GetString("Title", resourceCulture);
            }
        }
        
        public static string TradingCompany {
            get {
                return ResourceManager.GetString("TradingCompany", resourceCulture);
            }
        }
        
        public static string TransferButton {
            get {
                return ResourceManager.GetString("TransferButton", resourceCulture);
            }
        }
        
        public static string UpdateLicenses {
            get {
                return ResourceManager.GetString("UpdateLicenses", resourceCulture);
            }
        }
        
        public static string UseFaceScaner {
            get {
                return ResourceManager.GetString("UseFaceScaner", resourceCulture);
            }
        }
        
        public static string UseLimitAttendanceDuration {
            get {
                return ResourceManager.GetString("UseLimitAttendanceDuration", resourceCulture);
            }
        }
        
        public static string UserName {
            get {
                return ResourceManager.GetString("UserName", resourceCulture);
            }
        }
        
        public static string WithoutBinding {
            get {
                return ResourceManager.GetString("WithoutBinding", resourceCulture);
            }
        }
        
        public static string Yes {
            get {
                return ResourceManager.GetString("Yes", resourceCulture);
            }
        }
        
        public static string Сheck {
            get {
                return ResourceManager.GetString("Сheck", resourceCulture);
            }
        }
    }
}
