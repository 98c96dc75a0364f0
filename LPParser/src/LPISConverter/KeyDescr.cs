namespace LPISConverter
{
    /// <summary>
    /// A key of the LPIS settings, by transport key name: keyrecrypt names the entry of the PIN
    /// re-encryption key, whose idxlmk (LMK index) and lmk (the key under the LMK) go into the
    /// security module's commands.
    /// </summary>
    public class KeyDescr
    {
        public string keyrecrypt = "";
        public int idxlmk = 1;
        public string lmk = "";
    }
}
