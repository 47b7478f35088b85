/*
 * Declares an internal DBFException subtype whose constructor only forwards the message to the
 * base.
 */
namespace ProjectDBFAddIn
{
    internal class DBFOpeningException : DBFException
    {
        public DBFOpeningException(string message) : base(message) { }
    }
}
