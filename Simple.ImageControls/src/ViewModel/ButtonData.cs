/*
 * Button view model; all of its state comes from ControlData.
 */
namespace Simple.ImageControls.ViewModel
{
    public class ButtonData : ControlData
    {
    }
}
