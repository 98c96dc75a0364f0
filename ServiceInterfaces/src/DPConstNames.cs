namespace ServiceInterfaces
{
    /// <summary>
    /// File and class of the controlling object that the service, its installer and the window load
    /// through CommonFunctions.LoadDllProcessingControl.
    /// </summary>
    public static class DPConstNames
    {
        public const string DP_ProcessingControlDll = "ProcessingControl.dll";
        public const string DP_ProcessingControlClass = "ProcessingControl.ProcessingControl";
    }
}
