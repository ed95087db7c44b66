// Stand-in for the host's client of application-server tasks (cyviRix.Framework.Service): runs the
// server method in this process, with the server class created for the given server context.
using System;
using cyviRix.Framework.Context;

namespace cyviRix.Framework.Service
{
    public static class SyncTaskManagerClient
    {
        public static T StartSyncTaskWithMethod<T>(PRMServerContext serverContext, Type serverType, string methodName, params object[] arguments)
        {
            object server = Activator.CreateInstance(serverType, serverContext);
            return (T)serverType.GetMethod(methodName).Invoke(server, arguments);
        }
    }
}
