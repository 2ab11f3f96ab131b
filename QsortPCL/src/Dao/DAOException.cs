/*
 * Defines DAOException, the base type for the data-access errors, and three subclasses that let
 * callers tell fatal, read and item-already-exists failures apart by catching the more specific
 * type. Each class forwards the three standard Exception constructors to its base and adds no
 * state of its own. The REST DAOs turn server error reasons into DAOFatalException and
 * DAOItemExistsException.
 */
namespace QsortPCL.Dao
{
    /// <summary>
    /// Catching DAOException also catches every subclass in this file and
    /// DAOResultAlreadyExistsException.
    /// </summary>
    public class DAOException : System.Exception
    {
        public DAOException()
            : base() { }

        public DAOException(string msg)
            : base(msg) { }

        public DAOException(string msg, System.Exception inner)
            : base(msg, inner) { }
    }

    /// <summary>
    /// Fatal exceptions
    /// </summary>
    public class DAOFatalException : DAOException
    {
        public DAOFatalException()
            : base() { }

        public DAOFatalException(string msg)
            : base(msg) { }

        public DAOFatalException(string msg, System.Exception inner)
            : base(msg, inner) { }
    }

    /// <summary>
    /// exceptions for read operations
    /// </summary>
    public class DAOReadException : DAOException
    {
        public DAOReadException()
            : base() { }

        public DAOReadException(string msg)
            : base(msg) { }

        public DAOReadException(string msg, System.Exception inner)
            : base(msg, inner) { }
    }

    /// <summary>
    /// exception if an item exists already
    /// </summary>
    public class DAOItemExistsException : DAOException
    {
        public DAOItemExistsException()
            : base() { }

        public DAOItemExistsException(string msg)
            : base(msg) { }

        public DAOItemExistsException(string msg, System.Exception inner)
            : base(msg, inner) { }
    }
}
