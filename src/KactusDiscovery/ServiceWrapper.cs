using System.ServiceModel;

namespace KactusDiscovery
{
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string servidor, string puerto)
        {
            var binding = new NetTcpBinding(SecurityMode.None);
            // Only the host and port vary; the path is fixed. The server must also use
            // SecurityMode.None.
            var address = new EndpointAddress("net.tcp://" + servidor + ":" + puerto + "/KNmDpaceWCF");
            Channel = new ChannelFactory<T>(binding, address).CreateChannel();
        }
    }
}
