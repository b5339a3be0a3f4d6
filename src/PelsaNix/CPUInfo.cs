namespace PelsaNix
{
    /// <summary>
    /// Processor maker and model.
    /// </summary>
    public class CPUInfo
    {
        public string CPUVendor;
        public string CPUName;
    }

    /// <summary>
    /// Lock state as the licensing engine reports it.
    /// </summary>
    public class LockStateInfo
    {
        public uint state { get; set; }
        public string errorMessage { get; set; }
    }
}
