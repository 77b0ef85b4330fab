// Replacement for the Realm .NET exceptions that CalvaTo catches.
using System;

namespace Realms.Exceptions
{
    public class RealmException : Exception
    {
        public RealmException(string message) : base(message)
        {
        }
    }

    public class RealmInvalidObjectException : RealmException
    {
        public RealmInvalidObjectException(string message) : base(message)
        {
        }
    }

    public class RealmClassLacksPrimaryKeyException : RealmException
    {
        public RealmClassLacksPrimaryKeyException(string message) : base(message)
        {
        }
    }
}
