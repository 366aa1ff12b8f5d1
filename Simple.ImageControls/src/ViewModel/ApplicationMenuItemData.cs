/*
 * Application-menu item view model; it adds nothing to MenuItemData.
 */
namespace Simple.ImageControls.ViewModel
{
    public class ApplicationMenuItemData : MenuItemData
    {        
    }
}
