using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Simple.FileFunctions
{
	/// <summary>
	/// Shows the wait cursor over the program's windows until disposed:
	/// <c>using (new WaitCursor()) { ... }</c>. Nested uses put back what the outer one set.
	/// </summary>
	public sealed class WaitCursor : IDisposable
	{
		private readonly Cursor _previous;

		public WaitCursor()
		{
			_previous = Mouse.OverrideCursor;
			Mouse.OverrideCursor = Cursors.Wait;
		}

		public void Dispose()
		{
			Mouse.OverrideCursor = _previous;
		}
	}

	/// <summary>
	/// Helpers for WPF controls.
	/// </summary>
	public static class Controls
	{
		/// <summary>
		/// True when the control is shown on screen: loaded, visible with all its parents, and at
		/// least partly inside its window. A missing control is not visible.
		/// </summary>
		public static bool IsControlVisibleToUser(FrameworkElement control)
		{
			if (control == null || !control.IsLoaded || !control.IsVisible)
			{
				return false;
			}

			Window window = Window.GetWindow(control);
			if (window == null)
			{
				return true;
			}

			Rect bounds = control.TransformToAncestor(window).TransformBounds(new Rect(0, 0, control.ActualWidth, control.ActualHeight));
			return new Rect(0, 0, window.ActualWidth, window.ActualHeight).IntersectsWith(bounds);
		}

		/// <summary>True when the Windows Forms control (e.g. one hosted in a WPF window) and its parents are visible.</summary>
		public static bool IsControlVisibleToUser(System.Windows.Forms.Control control)
		{
			return control != null && control.Visible;
		}
	}
}
