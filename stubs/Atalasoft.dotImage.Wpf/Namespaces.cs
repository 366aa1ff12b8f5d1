// Stand-in for namespaces of Atalasoft DotImage's WPF controls that part 009 imports but takes nothing
// from: one empty marker type each, so the using directives compile.
namespace Atalasoft.Imaging.WpfControls { public static class AtalasoftNamespace { } }
namespace Atalasoft.Imaging.Wpf.UI.ViewerPanes { public static class AtalasoftNamespace { } }
