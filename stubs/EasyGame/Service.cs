// Stand-in for the EasyGame framework: the service base and its link to the service manager.
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace EasyGame
{
    public enum ProtocolFlag { None }

    public enum ServiceStatus { READY }

    public class ServiceException : Exception
    {
        public int Code { get; }

        public ServiceException(int code, string message) : base(message) { Code = code; }
    }

    public class ServiceInfo
    {
        public string IP;
    }

    /// <summary>The service manager as its services see it: calls over one connection.</summary>
    public class ServiceManager
    {
        private readonly StreamConnection _conn;

        internal ServiceManager(StreamConnection conn) { _conn = conn; }

        internal Task Register(string sessionId, string name) { return _conn.Call<object>("Register", sessionId, name); }
        public Task<ServiceInfo> GetServiceInfo(string name) { return _conn.Call<ServiceInfo>("GetServiceInfo", name); }
        public void UpdateCustumInfo(string info) { _ = _conn.Call<object>("UpdateCustumInfo", info); }
        public void UpdateStatus(ServiceStatus status) { _ = _conn.Call<object>("UpdateStatus", status); }
        internal void Close() { _conn.Close(); }
    }

    public class ServiceBase
    {
        public ServiceContext Context { get; }
        public string Name { get { return GetType().Name; } }
        public ServiceManager ServiceManager { get; private set; }

        public ServiceBase(ProtocolFlag flag) { Context = ServiceContext.Latest; }

        public async Task ConnectServiceManager(string uri, int port, string sessionId)
        {
            var client = new TcpClient();
            await client.ConnectAsync(uri, port);

            var conn = new StreamConnection(client);
            conn.Listen(null, null);
            var manager = new ServiceManager(conn);
            await manager.Register(sessionId, Name);
            ServiceManager = manager;

            Log.Info("connected to service manager {0}:{1} as {2}", uri, port, sessionId);
        }

        public void UpdateStatus(ServiceStatus status)
        {
            ServiceManager.UpdateStatus(status);
            Log.Info("status {0}", status);
        }

        public virtual void Close() { ServiceManager?.Close(); }
    }
}
