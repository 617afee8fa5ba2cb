using System;
using System.Collections.Generic;

namespace ConsoleUtilities
{
    /// <summary>
    /// Defines a collection of Arguments
    /// </summary>
    public class ArgumentCollection : Dictionary<string, Argument>
    {
        private enum ParseState
        {
            None,
            Argument,
            QuotedArgument
        }

        public ArgumentCollection(string[] args) : this(args, 0)
        {
        }

        /// <summary>
        /// Capacity is the count of tokens from startIndex on, the most entries Load can add.
        /// </summary>
        public ArgumentCollection(string[] args, int startIndex) : base(args.Length - startIndex)
        {
            Load(args, startIndex);
        }

        public ArgumentCollection()
        {
        }

        protected virtual void Load(string[] args, int startIndex)
        {
            // startIndex equal to args.Length is allowed and leaves the collection empty.
            if (startIndex < 0 || startIndex > args.Length)
            {
                throw new IndexOutOfRangeException();
            }

            string arg = null;

            for (int x = startIndex; x < args.Length; x++)
            {
                arg = args[x];
                // Every token must start with "/". The first bad token throws, and entries added
                // before it stay in the collection.
                if (!arg.StartsWith("/"))
                {
                    throw new ArgumentException("The argument did not follow the required format of /name:value", arg);
                }

                string name = null;
                string value = null;
                // Splits at the first colon only: "/path:C:\x" gives name "path" and value "C:\x".
                int index = arg.IndexOf(":");

                // The token starts with "/", so index is never 0 and greater than 0 means a colon
                // was found.
                if (index > 0)
                {
                    name = arg.Substring(1, index - 1);
                    value = arg.Substring(index + 1);
                }
                else
                {
                    // No colon: "/verbose" gives name "verbose" and a null value.
                    name = arg.Substring(1);
                }

                // Dictionary.Add throws on a duplicate name, so "/a:1 /a:2" fails. Names are
                // compared case-sensitively.
                Add(name, new Argument(name, value));
            }
        }

        /// <summary>
        /// Tries to get an int argument. If returned false then the value cannot
        /// be returned.
        /// </summary>
        /// <param name="argumentName"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool TryGetInt(string argumentName, out int value)
        {
            value = 0;
            Argument arg = null;
            // False when the name is missing, the value is null or the value does not parse. value
            // is then 0.
            return TryGetValue(argumentName, out arg) && arg.TryGetIntValue(out value, false);
        }

        /// <summary>
        /// Tries to get a string. If returned false then value cannot be returned.
        /// </summary>
        /// <param name="argumentName"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool TryGetString(string argumentName, out string value)
        {
            value = null;
            Argument arg = null;
            if (TryGetValue(argumentName, out arg))
            {
                // True even when the argument has no value, in which case value is null.
                value = arg.StringValue;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tries to get a long value. If returned false then value cannot be
        /// returned.
        /// </summary>
        /// <param name="argumentName"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool TryGetLong(string argumentName, out long value)
        {
            value = 0;
            Argument arg = null;
            return TryGetValue(argumentName, out arg) && arg.TryGetLongValue(out value, false);
        }

        /// <summary>
        /// Gets an argument by name and if it doesn't exist then throws an exception
        /// because it was required.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public Argument GetRequiredArgument(string name)
        {
            Argument arg = null;
            if (TryGetValue(name, out arg))
            {
                return arg;
            }

            throw new ArgumentException(string.Format("The {0} argument is required.", name));
        }

        /// <summary>
        /// This function will parse a single command line string into an array of
        /// arguments that can be passed to your applications Main(string[] args),
        /// or to any function that takes an array of strings as input.
        /// </summary>
        /// <param name="line">A single line string that contains arguments.
        /// </param>
        /// <returns>An array of arguments parsed from the input line.</returns>
        public static string[] ParseArguments(string line)
        {
            List<string> args = new List<string>();

            // Null and empty input both give an empty array.
            if (string.IsNullOrEmpty(line))
            {
                return new string[0];
            }

            int index = 0;

            ParseState state = ParseState.None;
            string arg = null;
            int i;
            char c;

            // simple algorithm that just finds the beginning and ending of
            // each argument in the string.
            for (i = 0; i < line.Length; ++i)
            {
                c = line[i];
                switch (state)
                {
                    case ParseState.None:
                        // Only the space character separates arguments. Tabs become part of an
                        // argument.
                        if (c != ' ')
                        {
                            // A quote is only recognised at the start of an argument. '/name:"x
                            // y"' splits into '/name:"x' and 'y"'.
                            if (c == '"')
                            {
                                state = ParseState.QuotedArgument;
                                index = i;
                            }
                            else
                            {
                                state = ParseState.Argument;
                                index = i;
                            }
                        }
                        break;

                    case ParseState.Argument:
                        if (c == ' ')
                        {
                            arg = line.Substring(index, i - index);
                            args.Add(arg);
                            state = ParseState.None;
                        }
                        break;

                    case ParseState.QuotedArgument:
                        // There is no escaping. The next quote always closes, so '"a b"c' gives "a
                        // b" and then "c", and '""' gives an empty string.
                        if (c == '"')
                        {
                            int startIndex = index + 1;
                            arg = line.Substring(startIndex, i - startIndex);
                            args.Add(arg);
                            state = ParseState.None;
                        }
                        break;

                    default:
                        throw new ApplicationException("Invalid state");
                }
            }

            // The final argument has no trailing space to end it, so it is added here.
            if (state == ParseState.Argument)
            {
                // we had a valid argument, so parse it and add it to the list.
                arg = line.Substring(index, line.Length - index);
                args.Add(arg);
            }
            else if (state == ParseState.QuotedArgument)
            {
                // An unclosed quote takes the rest of the line: '"a b' gives "a b".
                int startIndex = index + 1; // skip past the double quote at the beginning
                arg = line.Substring(startIndex, line.Length - startIndex);
                args.Add(arg);
            }

            return args.ToArray();
        }
    }
}
