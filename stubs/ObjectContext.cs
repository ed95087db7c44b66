// Stand-in for the Neo object-relational layer under the PRM database: an ObjectContext holds the
// business objects in memory, in place of the rows the host would load from its database.
using System;
using System.Collections.Generic;

namespace Neo.Core
{
    public class ObjectContext
    {
        public List<object> Objects { get; } = new List<object>();
    }
}

namespace Neo.Core.Util
{
    /// <summary>
    /// The host drops the cached objects of a type when this is disposed, so the next query reads them
    /// again from the database. Here the objects live only in memory, so there is nothing to drop.
    /// </summary>
    public class ObjectContextUnloadType : IDisposable
    {
        public ObjectContextUnloadType(ObjectContext context, Type type)
        {
        }

        public void Dispose()
        {
        }
    }
}
