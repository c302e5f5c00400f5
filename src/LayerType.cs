namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Which map layers a layer list offers: every feature layer, the GIS Squirrel layers, or the
    /// editable GIS Squirrel layers.
    /// </summary>
    public enum LayerType
    {
        All,
        GISquirrel,
        EditableGISquirrel
    }
}
