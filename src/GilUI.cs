namespace Seldanix.GISquirrel.GilUI
{
    /// <summary>
    /// The GilUI namespace, imported by DbMssqlSpatial; it holds no members.
    /// </summary>
    internal static class GilUI
    {
    }
}
