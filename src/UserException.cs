using System;

namespace sRedCdo {
    /// <summary>
    /// An error to show to the user, or the "opcion_OK" that marks success.
    /// </summary>
    public class UserException : Exception {
        public UserException(string message) : base(message) {
        }
    }
}
