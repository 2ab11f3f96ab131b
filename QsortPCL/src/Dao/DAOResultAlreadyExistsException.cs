/*
 * Data-access exception for a result that already exists; the REST DAOs throw it when the server's
 * reason is ResultAlreadyExistsException.
 */
namespace QsortPCL.Dao
{
    public class DAOResultAlreadyExistsException : DAOException
    {
        public DAOResultAlreadyExistsException()
            : base() { }

        public DAOResultAlreadyExistsException(string msg)
            : base(msg) { }

        public DAOResultAlreadyExistsException(string msg, System.Exception inner)
            : base(msg, inner) { }
    }
}
