namespace upwpm
{
    /// <summary>
    /// One recorded package, as written to and read from the Migrate-AppxPackage list.
    /// </summary>
    public class PackageInfo
    {
        public string familyName;
        public string path;
        public bool installedfailed;
    }
}
