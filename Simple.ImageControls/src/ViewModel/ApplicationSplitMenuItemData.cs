/*
 * Application-menu split item view model; it adds nothing to SplitMenuItemData.
 */
namespace Simple.ImageControls.ViewModel
{
    public class ApplicationSplitMenuItemData : SplitMenuItemData
    {        
    }
}
