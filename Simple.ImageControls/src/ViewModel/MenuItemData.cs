namespace Simple.ImageControls.ViewModel
{
    /// <summary>
    /// Adds no members; a menu item is told apart from other controls by type.
    /// </summary>
    public class MenuItemData : ControlData
    {
    }
}
