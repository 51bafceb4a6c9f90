// Stands in for the host framework's command-bar types (Context.Interfaces.UI.CommandBars).
using System.Drawing;
using System.Runtime.InteropServices;

namespace Context.Interfaces.UI.CommandBars
{
	public enum CommandStatus
	{
		NotHandled,
		Handled
	}

	public interface ICommand
	{
		string Group { get; }
		string Name { get; }
	}

	public interface ICommandBarControl
	{
		string Caption { set; }
		Icon Icon { set; }
	}

	[Guid("53F464FD-B3A7-47C1-8EEA-A97167819E3A")]
	public interface ICommandTarget
	{
		CommandStatus InvokeCommand(object sender, ICommand command, ICommandBarControl control);
		CommandStatus UpdateCommand(object sender, ICommand command);
	}
}
