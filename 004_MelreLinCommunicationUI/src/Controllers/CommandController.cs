namespace MelreLin.Communication.UI.Controllers
{
    using System.IO;
    using Context.Interfaces.UI.CommandBars;

    /// <summary>
    /// Command controller.
    /// </summary>
    internal class CommandController : ICommandTarget
    {
        /// <summary>Module.</summary>
        private readonly Module module;

        /// <summary>
        /// Initializes a new instance of the CommandController class.
        /// </summary>
        /// <param name="module">Module.</param>
        public CommandController(Module module)
        {
            this.module = module;
        }

        /// <summary>
        /// Execute command here
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="command">Command object.</param>
        /// <param name="control">Command bar control.</param>
        /// <returns>Command status.</returns>
        public CommandStatus InvokeCommand(object sender, ICommand command, ICommandBarControl control)
        {
            // Only commands in the "File" group are routed here; any other group falls through as
            // not handled so another target can take it.
            if (command.Group == "File")
            {
                switch (command.Name)
                {
                    // The tray icon click shares the "Open" action and shows the main account
                    // form.
                    case "TrayIcon":
                    case "Open": this.module.ShowMainAccountForm(); return CommandStatus.Handled;
                    case "Login": this.module.ShowLoginForm(); return CommandStatus.Handled;
                    case "ForceSync": this.module.ForceSync(); return CommandStatus.Handled;
                    case "PauseSync": this.module.PauseSync(); return CommandStatus.Handled;
                    // The command keeps the name "BrowseSkyDrive" while the action it calls is
                    // BrowseOneDrive; renaming either side alone stops this case from matching.
                    case "BrowseSkyDrive": this.module.BrowseOneDrive(); return CommandStatus.Handled;
                    case "BrowseFolder": this.module.BrowseRootFolder(); return CommandStatus.Handled;
                    case "Options": this.module.ShowOptionsForm(); return CommandStatus.Handled;
                    case "About": this.module.ShowAboutForm(); return CommandStatus.Handled;
                    default: break;
                }
            }

            // Unknown names inside "File" also end here, so the caller sees NotHandled rather than
            // an error.
            return CommandStatus.NotHandled;
        }

        /// <summary>
        /// Update state for individual command here. Invoked when command object
        /// notifies that its state has changed.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="command">Command object.</param>
        /// <returns>Command status.</returns>
        public CommandStatus UpdateCommand(object sender, ICommand command)
        {
            // No command state is changed here; returning NotHandled leaves updates to other
            // targets.
            return CommandStatus.NotHandled;
        }
    }
}
