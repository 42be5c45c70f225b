namespace RenriMex.ModLoader
{
    internal sealed class ModInfo
    {
        public string Id;                   // manifest id
        public string Name;
        public string Author;
        public string Version;
        /// <summary>
        /// Defaults to 100 and stays so when nothing else sets it.
        /// </summary>
        public int LoadOrder = 100;
        public bool Enabled = true;
        public string Dir;                  // folder this descriptor came from
        public string DecsDir;
        public bool Unsigned;               // no trusted signature
        public string SigReason;            // why unsigned/invalid
        public bool IdentitySealed;
        /// <summary>
        /// Null checks are needed before use since no editor model may exist.
        /// </summary>
        public ModNode Node;                // live editor model (may be null)
        public string ManifestError;
    }
}
