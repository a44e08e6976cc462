namespace GUI_App.UI
{
    /// <summary><para>Where a dragged Quick access row would land beside the row under the pointer.</para></summary>
    public enum DropReorderPosition
    {
        None,
        Top,
        Bottom
    }
}
