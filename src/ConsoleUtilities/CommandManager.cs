using System;
using System.Collections.Generic;

namespace ConsoleUtilities
{
    /// <summary>
    /// Defines the interface that all methods receiving commands must follow
    /// in ordeer to be called by a CommandManager.
    /// </summary>
    /// <param name="context"></param>
    /// <param name="command"></param>
    /// <param name="parameters"></param>
    public delegate void CommandCallback(CommandContext context, string command, ArgumentCollection parameters);

    /// <summary>
    /// Manages commands that are executed and calls CommandCallbacks when the command
    /// is received.
    /// </summary>
    public class CommandManager
    {
        /// <summary>
        /// defines an entry used to hold a command callback, how it should be
        /// described in help as well as the required arguments.
        /// </summary>
        public class CommandEntry
        {
            public string Command;
            public CommandCallback Callback;
            public string HelpText;
            /// <summary>
            /// Null or empty means the command has no required arguments.
            /// </summary>
            public string[] RequiredArgs;

            public CommandEntry(string command, CommandCallback callback, string helpText, string[] requiredArgs)
            {
                Command = command;
                Callback = callback;
                HelpText = helpText;
                RequiredArgs = requiredArgs;
            }
        }

        private CommandContext _context;
        private Dictionary<string, CommandEntry> _callbacks;

        /// <summary>
        /// Creates the instance of the CommandManager
        /// </summary>
        /// <param name="context"></param>
        public CommandManager(CommandContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("The context must be provided");
            }

            _context = context;
            // Uses the default comparer, so command names are case-sensitive and "Help" does not
            // match "help".
            _callbacks = new Dictionary<string, CommandEntry>();

            // Help will be added by default
            RegisterCommand("help", new CommandCallback(ShowHelp), "Shows help", null);
        }

        /// <summary>
        /// Registers a command callback along with required arguments and help text.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="callback"></param>
        /// <param name="helpText"></param>
        public void RegisterCommand(string command, CommandCallback callback, string helpText, string[] requiredArgs)
        {
            // Throws on a duplicate name, including "help", which the constructor registers.
            // Unregister a name first to replace it.
            _callbacks.Add(command, new CommandEntry(command, callback, helpText, requiredArgs));
        }

        /// <summary>
        /// Unregisters the command callback.
        /// </summary>
        /// <param name="command"></param>
        public void UnregisterCommand(string command)
        {
            // Unknown commands are ignored.
            if (_callbacks.ContainsKey(command))
            {
                _callbacks.Remove(command);
            }
        }

        /// <summary>
        /// Executes the command and calls the CommandCallback for the specified
        /// command with all of the passed in args.
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="parameters"></param>
        public void ExecuteCommand(string cmd, ArgumentCollection parameters)
        {
            CommandEntry ce = null;
            if (_callbacks.TryGetValue(cmd, out ce))
            {
                // When required arguments exist, parameters must be non-null. Otherwise parameters
                // is passed to the callback as given, even if null.
                if (ce.RequiredArgs != null && ce.RequiredArgs.Length > 0)
                {
                    // create error text first
                    string requiredArgs = ce.RequiredArgs[0];
                    for (int i = 1; i < ce.RequiredArgs.Length; i++)
                    {
                        requiredArgs += ", " + ce.RequiredArgs[i];
                    }

                    // Only checks that each name is present. "/file" with no value satisfies a
                    // "file" requirement.
                    foreach (string requiredArg in ce.RequiredArgs)
                    {
                        if (!parameters.ContainsKey(requiredArg))
                        {
                        	throw new CommandArgumentException(string.Format("Missing required argument.\r\nRequired arguments: {0}\r\nHelp: {1}", requiredArgs, ce.HelpText));
                        }
                    }
                }

                // Runs only after every required argument has been found. Exceptions from the
                // callback are not caught here.
                ce.Callback(_context, cmd, parameters);
            }
            else
            {
                throw new CommandArgumentException("This command is not supported");
            }
        }

        /// <summary>
        /// Passing null arguments makes this print the list of commands.
        /// </summary>
        public void ShowHelp()
        {
            ShowHelp(_context, "help", null);
        }

        /// <summary>
        /// Shows help for a given command including the required arguments from
        /// the help text sent when the command was registered.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="command"></param>
        /// <param name="args"></param>
        private void ShowHelp(CommandContext context, string command, ArgumentCollection args)
        {
            // Any argument makes "command" required. "/x:1" without "/command:..." throws from
            // GetRequiredArgument.
            if (args != null && args.Count > 0)
            {
                string helpCommand = args.GetRequiredArgument("command").StringValue;
                System.Console.WriteLine("Showing help for: {0}", helpCommand);
                CommandEntry ce = null;
                // An unknown command prints only the header and a blank line.
                if (_callbacks.TryGetValue(helpCommand, out ce))
                {
                    if (ce.RequiredArgs != null && ce.RequiredArgs.Length > 0)
                    {
                        System.Console.Write("Required args: ");
                        string requiredArgs = ce.RequiredArgs[0];
                        for (int i = 1; i < ce.RequiredArgs.Length; i++)
                        {
                            requiredArgs += ", " + ce.RequiredArgs[i];
                        }
                        System.Console.WriteLine(requiredArgs);
                    }
                    System.Console.WriteLine(ce.HelpText);
                }
            }
            else
            {
            	System.Console.WriteLine("Available commands:");
            	System.Console.WriteLine();

            	// Dictionary enumeration order is not guaranteed to match registration order.
            	foreach (string key in _callbacks.Keys)
            	{
            	    System.Console.WriteLine("{0}", key);
            	}
            }
            System.Console.WriteLine();
        }
    }
}
