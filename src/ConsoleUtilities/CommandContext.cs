namespace ConsoleUtilities
{
    /// <summary>
    /// Contains data that is used by the CommandManager to execute commands
    /// by calling CommandCallbacks. Don't add anything to this class other than
    /// what is needed in all of the CommandCallbacks in this case. This class
    /// is supposed to provide context to the callbacks so that they can create
    /// responses to each received command.
    /// </summary>
    public class CommandContext
    {
        /// <summary>
        /// Has no members. CommandManager requires a non-null instance and passes that same one to
        /// every callback.
        /// </summary>
        public CommandContext()
        {    
        }
    }
}
