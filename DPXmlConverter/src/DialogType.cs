namespace DPXmlConverter
{
    /// <summary>
    /// Id passed with EventSetText; the other modules send 1 for their log lines.
    /// </summary>
    public static class DialogType
    {
        public const int Log = 1;
    }
}
