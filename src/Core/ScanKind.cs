namespace AspisGuard.Core
{
    // ScanKind identifies the depth of a scan.
    public enum ScanKind
    {
        /// <summary>
        /// The explicit values keep each kind's number fixed if the members are reordered.
        /// </summary>
        Quick = 0,
        Full = 1,
        Custom = 2,
    }
}
