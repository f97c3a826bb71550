namespace ZenleZo.Windows.Setup {
    using System.Windows.Controls;
    using System;
    using System.Windows;
    using System.Linq;
    
    
    /// <summary>
    /// Extention functions for use when inputting text
    /// </summary>
    static class Input
    {
        /// <summary>
        /// Compares the given input to the given scheme to make ensure that it matches.
        /// </summary>
        internal static bool MatchesRestriction(this string input, InputRestriction scheme)
        {
            if (input.Trim().Length == 0) return true;
            return scheme switch
            {
                InputRestriction.None => true,
                InputRestriction.AlphaNumeric => input.All(char.IsAsciiLetterOrDigit),
                InputRestriction.AlphaNumericList => input.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == ','),
                InputRestriction.Numeric => input.All(char.IsAsciiDigit),
                InputRestriction.NumericList => input.All(ch => char.IsAsciiDigit(ch) || ch == ','),
                InputRestriction.Guid => input.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '-'),
                _ => throw new NotImplementedException()
            };
        }
    }
}
