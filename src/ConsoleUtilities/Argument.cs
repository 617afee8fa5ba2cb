using System;

namespace ConsoleUtilities
{
    /// <summary>
    /// Defines an Argument from the console command line
    /// </summary>
    public class Argument
    {
        private string _name;
        private string _value;

        public Argument(string name, string value)
        {
            _name = name;
            _value = value;
        }

        /// <summary>
        /// Gets the name of the argument
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Gets the string value of the argument
        /// </summary>
        public string StringValue
        {
            get { return _value; }
        }

        /// <summary>
        /// Tries to get an int value. If this cannot be done then
        /// throwIfFailed controls whether or not to throw the exception or
        /// return false.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="throwIfFailed"></param>
        /// <returns></returns>
        public bool TryGetIntValue(out int value, bool throwIfFailed)
        {
            // Preset so the out value is 0 on every failing path, whether false is returned or the
            // exception is rethrown.
            value = 0;
            try
            {
                // A null value, from "/name" given without a colon, also fails here, as do
                // overflow ("99999999999") and text that is not a number.
                value = int.Parse(_value);
                return true;
            }
            catch (Exception)
            {
                // Plain throw rethrows the caught exception with its original stack trace.
                if (throwIfFailed)
                    throw;
            }

            return false;
        }

        /// <summary>
        /// Tries to get a long value. If this cannot be done then throwIfFailed
        /// controls whether or not to throw the exception or return false.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="throwIfFailed"></param>
        /// <returns></returns>
        public bool TryGetLongValue(out long value, bool throwIfFailed)
        {
            value = 0;
            try
            {
                value = long.Parse(_value);
                return true;
            }
            catch (Exception)
            {
                if (throwIfFailed)
                    throw;
            }
            return false;
        }

        /// <summary>
        /// Tries to get a double value. If this cannot be done then throwIfFailed
        /// controls whether or not to throw the exception or return false.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="throwIfFailed"></param>
        /// <returns></returns>
        public bool TryGetDoubleValue(out double value, bool throwIfFailed)
        {
            value = 0;
            try
            {
                // double.Parse follows the current culture, so "1.5" and "1,5" may parse
                // differently on different machines.
                value = double.Parse(_value);
                return true;
            }
            catch (Exception)
            {
                if (throwIfFailed)
                    throw;
            }
            return false;
        }
    }
}
