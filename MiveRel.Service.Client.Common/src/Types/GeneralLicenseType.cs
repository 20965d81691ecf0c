namespace MiveRel.Service.Client.Common.Types
{
    /// <summary>
    /// Coarse category computed by MiverelStorageNodeLicense.GeneralLicenseType. Unlicensed is the
    /// zero default.
    /// </summary>
    public enum GeneralLicenseType
    {
        Unlicensed,
        Free,
        Trial,
        Paid
    }
}
