// Stand-in for Xceed AvalonDock's layout model (Xceed.Wpf.AvalonDock.Layout): a plain dockable pane
// that keeps its title, content and state; there is no docking manager to lay it out.
namespace Xceed.Wpf.AvalonDock.Layout
{
	public class LayoutAnchorable
	{
		public string Title { get; set; }
		public object Content { get; set; }
		public bool IsVisible { get; set; } = true;
		public bool IsSelected { get; set; }
		public bool IsActive { get; set; }
	}
}
