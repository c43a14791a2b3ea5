/*
 * Lets XAML use a command class directly as a markup extension. ProvideValue lazily creates one
 * instance of T, and C# keeps a separate static field for each closed generic type, so every
 * command class has its own single instance. CanExecuteChanged is forwarded to
 * CommandManager.RequerySuggested, so WPF requeries CanExecute whenever the CommandManager raises
 * that event.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;

namespace tray.Commands
{
    /// <summary>
    /// A command that XAML can name as a markup extension, e.g. Command="{commands:LoginWindowCommand}";
    /// every use shares one instance of T.
    /// </summary>
    public abstract class CommandBase<T> : MarkupExtension, ICommand where T : class, ICommand, new()
    {
        private static T command;

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return command ??= new T();
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public abstract void Execute(object parameter);

        public abstract bool CanExecute(object parameter);

        protected Window GetTaskbarWindow(object parameter)
        {
            if (parameter is DependencyObject dependencyObject)
                return Window.GetWindow(dependencyObject);
            // With no DependencyObject as the parameter, the main window is used instead, and that
            // window can be null before one is set.
            return Application.Current.MainWindow;
        }
    }
}
