/*
 * Declares a DBFException subtype whose constructor only passes its message to the base.
 */
namespace ProjectDBFAddIn
{
    public class DBFNDXException : DBFException
    {
        public DBFNDXException(string err) : base(err) { }
    }
}
