using System.ServiceModel;

namespace KactusDiscovery
{
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string valueA, string valueB)
        {
            var binding = new NetTcpBinding(SecurityMode.None);
            var address = new EndpointAddress("net.tcp://" + valueA + ":" + valueB + "/KNmDpaceWCF");
            Channel = new ChannelFactory<T>(binding, address).CreateChannel();
        }
    }
}
