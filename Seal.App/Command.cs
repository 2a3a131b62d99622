/*
 * Wraps an Action as an ICommand that is always executable and never raises CanExecuteChanged.
 */
using System.Windows.Input;

namespace Seal.App;

internal sealed class Command : ICommand
{
  private Action action;
  public Command(Action action) => this.action = action;
  public event EventHandler? CanExecuteChanged { add { } remove { } }
  public bool CanExecute(object? parameter) => true;
  public void Execute(object? parameter) => action();
}
