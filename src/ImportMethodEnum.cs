namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Which features of a layer an import copies.
    /// </summary>
    public enum ImportMethodEnum
    {
        AllFeatures,
        SelectedFeatures
    }
}
