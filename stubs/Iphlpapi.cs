// Stand-in for Windows' NotifyAddrChange: from Start on, raises AddrChangedEvent when a read of
// this machine's addresses, every second, differs from the last.
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;

namespace Iphlpapi
{
    public class CNotifyAddrChange
    {
        Timer timer;
        string addresses;

        public event EventHandler AddrChangedEvent;

        static string Read() => string.Join(" ", NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address));

        public void Start()
        {
            addresses = Read();
            timer = new Timer(_ =>
            {
                var now = Read();
                if (now == addresses) return;
                addresses = now;
                AddrChangedEvent?.Invoke(this, EventArgs.Empty);
            }, null, 1000, 1000);
        }
    }
}
