namespace Simple.ImageControls.ViewModel
{
    /// <summary>
    /// Adds no members; a text box is told apart from other controls by type.
    /// </summary>
    public class TextBoxData : ControlData
    {
    }
}
