namespace LormeDor.iiko.Back.Plugins.Biometric.Registration
{
    /// <summary>
    /// Settings of a server that joins a chain, saved by ChainLoader.SaveSettings
    /// </summary>
    public class ChainData
    {
        /// <summary>
        /// Stored as JSON under the CoreSettings key; renaming a field stops GetCurrentConfig from
        /// reading values saved earlier.
        /// </summary>
        public string ServerAddressReg;
        public int PortReg;
        public string OrgNameReg;

        public string LoginIikoReg;
        public string PasIikoReg;

        public string LoginReg;
        public string PasReg;
        public string Company;

        public ChainData()
        {
        }
    }
}
