using System;
using System.Windows.Input;

namespace Simple.FileFunctions
{
	/// <summary>
	/// A command built from two delegates, for view-models to bind their buttons to:
	/// <c>new SimpleCommand { CanExecuteDelegate = x =&gt; ..., ExecuteDelegate = x =&gt; ... }</c>.
	/// WPF asks CanExecute again whenever it re-checks its commands (CommandManager.RequerySuggested).
	/// </summary>
	public class SimpleCommand : SimpleCommandParam<object>
	{
	}

	/// <summary>
	/// A command whose parameter is a <typeparamref name="T"/>: a parameter of another type is
	/// handed on as default(T). Without a CanExecuteDelegate the command is always enabled.
	/// </summary>
	public class SimpleCommandParam<T> : ICommand
	{
		public Func<T, bool> CanExecuteDelegate { get; set; }

		public Action<T> ExecuteDelegate { get; set; }

		public event EventHandler CanExecuteChanged
		{
			add { CommandManager.RequerySuggested += value; }
			remove { CommandManager.RequerySuggested -= value; }
		}

		public bool CanExecute(object parameter)
		{
			return CanExecuteDelegate == null || CanExecuteDelegate(Cast(parameter));
		}

		public void Execute(object parameter)
		{
			if (ExecuteDelegate != null)
			{
				ExecuteDelegate(Cast(parameter));
			}
		}

		private static T Cast(object parameter)
		{
			return parameter is T ? (T)parameter : default(T);
		}
	}
}
