/*
 * Implements ResultDAO for Result objects under a client ID. Every operation, including both
 * Create overloads, Read, Update, Delete and list, throws a plain System.Exception and returns
 * nothing. Callers therefore get no stored or returned results from this type.
 */
using QsortPCL.Data;
using System;
using System.Collections.Generic;

namespace QsortPCL.Dao
{
    public class LocalResultDAO : ResultDAO
    {
        #region properties
        private string ClientID { get; set; }
        #endregion

        /// <summary>
        /// Stores the client ID in the private ClientID property without checking it for null or
        /// empty.
        /// </summary>
        public LocalResultDAO(string clientID)
        {
            ClientID = clientID;
        }

        #region from DAO
        public void Create(Result element)
        {
            throw new Exception("Not implemented");
        }

        public void Create(Result element, bool force)
        {
            throw new Exception("Not implemented");
        }

        public Result Read(string id)
        {
            throw new Exception("Not implemented");
        }

        public void Update(Result element)
        {
            throw new Exception("Not implemented");
        }

        public void Delete(Result element)
        {
            throw new Exception("Not implemented");
        }

        public List<Result> list()
        {
            throw new Exception("Not implemented");
        }
        #endregion
    }
}
