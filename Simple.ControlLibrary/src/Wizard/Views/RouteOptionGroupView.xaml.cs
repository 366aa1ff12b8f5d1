using System.Windows.Controls;

namespace Simple.ControlLibrary.Wizard.Views
{
    /// <summary>Shows the route options of a step; choosing one selects it.</summary>
    public partial class RouteOptionGroupView : UserControl
    {
        public RouteOptionGroupView()
        {
            InitializeComponent();
        }
    }
}
