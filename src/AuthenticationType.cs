namespace Seldanix.GISquirrel
{
    /// <summary>
    /// How a connection logs on; written to connection files by name.
    /// </summary>
    public enum AuthenticationType
    {
        WindowsAuthentication,
        DatabaseAuthentication,
        Other
    }
}
