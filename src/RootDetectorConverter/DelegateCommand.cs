/*
 * Wraps a parameterless action as a WPF command that can always execute and ignores its parameter;
 * a null action is rejected when the command is constructed.
 */
using System;
using System.Windows.Input;

namespace RootDetectorConverter
{
	public class DelegateCommand : ICommand	
	{
		private readonly Action action;
		
		public DelegateCommand(Action execute)
		{
			this.action = execute ?? throw new ArgumentNullException("execute");
		}
		
		public event EventHandler CanExecuteChanged;
		
		public bool CanExecute(object parameter)
		{
			return true;
		}


		public void Execute(object parameter)
		{
			this.action();
		}
	}
}
