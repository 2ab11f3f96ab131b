/*
 * Declares a user with settable string id, first name, last name and the property named
 * Orgainsiation.
 */
using System;

namespace QsortPCL.Data
{
    public interface User
    {
        String Id
        {
            get;
            set;
        }

        String Firstname
        {
            get;
            set;
        }

        String Lastname
        {
            get;
            set;
        }

        String Orgainsiation
        {
            get;
            set;
        }
    }
}
