namespace Simple.ImageControls.ViewModel
{
    /// <summary>
    /// Adds no members; a split menu item (a button with a drop-down) is a menu item of its own type.
    /// </summary>
    public class SplitMenuItemData : MenuItemData
    {
    }
}
