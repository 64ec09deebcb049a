// Stand-in for the service manager, the server that starts and watches services. It starts nothing: it
// takes a service's registration, answers its address, and logs its custom info and status.
using System;
using EasyGame;

namespace Manager
{
    public interface IServiceManagerImpl
    {
        void Register(Session session, string sessionId, string name);
        ServiceInfo GetServiceInfo(Session session, string name);
        void UpdateCustumInfo(Session session, string info);
        void UpdateStatus(Session session, ServiceStatus status);
    }

    internal class ManagerService : ServiceBase, IServiceManagerImpl
    {
        public ManagerService() : base(ProtocolFlag.None) { }

        public void Register(Session session, string sessionId, string name)
        {
            session.UserData = name;
            Log.Info("Register {0} session {1} from {2}", name, sessionId, session.Connection.RemoteEndPoint);
        }

        public ServiceInfo GetServiceInfo(Session session, string name)
        {
            Log.Info("GetServiceInfo {0}", name);
            return new ServiceInfo { IP = session.Connection.RemoteEndPoint.Address.ToString() };
        }

        public void UpdateCustumInfo(Session session, string info)
        {
            Log.Info("UpdateCustumInfo {0} {1}", session.UserData, info);
        }

        public void UpdateStatus(Session session, ServiceStatus status)
        {
            Log.Info("UpdateStatus {0} {1}", session.UserData, status);
        }

        private static void Main(string[] args)
        {
            var context = new ServiceContext();
            var holder = new TcpServiceHolder(new ManagerService(), int.Parse(args[0]));
            holder.Start();
            Log.Info("service manager listening on port {0}", holder.LocalEndpoint.Port);
            context.Run();
        }
    }
}
