namespace Seldanix.GISquirrel
{
    /// <summary>
    /// What the feature class window is opened for.
    /// </summary>
    public enum WindowType
    {
        NewFeatureClass,
        EditFeatureClass,
        ImportLayer
    }
}
