namespace Talvavan.BRIVETOR
{
    /// <summary>
    /// What to do with a component or product found by name.
    /// </summary>
    public enum InstallerOptions
    {
        INSTALL,
        UPGRADE,
        UNINSTALL,
        EXTRACT
    }
}
