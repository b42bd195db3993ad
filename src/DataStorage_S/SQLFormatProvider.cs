namespace ZENVANIX.DataStorage_S {
    using System;
    using System.Globalization;
    
    /// <summary>
    /// A IFormatProvider and ICustomFormatter utilizing the single quote as an escape character, doubling every single quote in string arguments.
    /// </summary>
    public class SQLFormatProvider : IFormatProvider, ICustomFormatter
    {
        #region IFormatProvider Members

        /// <summary>
        /// Returns an object that provides formatting services for the specified type.
        /// </summary>
        /// <param name="formatType">An object that specifies the type of format object to return.</param>
        /// <returns>An instance of the object specified by formatType, or null if the GetFormat method is unable to provide an instance of the requested object.</returns>
        public object GetFormat(Type formatType)
        {
            // Only ICustomFormatter is served, so string.Format sends every argument through
            // Format below.
            if (formatType == typeof(ICustomFormatter))
                return this;
            return null;
        }

        #endregion

        #region ICustomFormatter Members

        /// <summary>
        /// Converts the value of a specified object to an equivalent string representation using specified format and culture-specific formatting information.
        /// </summary>
        /// <param name="fmt">A format string containing formatting specifications.</param>
        /// <param name="arg">An object to format.</param>
        /// <param name="formatProvider">An IFormatProvider that supplies format information about the current instance.</param>
        /// <returns>The string representation of the value of arg, formatted as specified by format and provider.</returns>
        public string Format(string fmt, object arg, IFormatProvider formatProvider)
        {
            // Anything that is not exactly a string, including null, is formatted normally and is
            // not escaped.
            if (arg == null || arg.GetType() != typeof(string))
            {
                try {
                    return HandleOtherFormats(fmt, arg);
                }
                catch (FormatException e) {
                    // The original FormatException is kept as the inner exception, and the message
                    // names the format string that failed.
                    throw new FormatException(
                        string.Format("The format of '{0}' is invalid.", fmt),
                        e);
                }
            }

            //else it is a string.
            var s = arg.ToString();
            // Example: O'Brien becomes O''Brien, so the text stays inside a single-quoted SQL
            // literal.
            s = s.Replace("'", "''");
            return s;
        }
        
        private string HandleOtherFormats(string format, object arg) {
            // Numbers and dates are formatted with the invariant culture, so SQL always gets a
            // decimal point. A null argument becomes an empty string.
            if (arg is IFormattable)
                return ((IFormattable)arg).ToString(format, CultureInfo.InvariantCulture);
            else if (arg != null)
                return arg.ToString();
            else return string.Empty;
        }
        
        #endregion
    }
}
