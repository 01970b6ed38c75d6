// Stand-in for the maker's POPsAPI library: the SignalR hub's address comes from POPs.ini.
using System.Net;
using POPsAPI.Common;
using ZENMETOR.Util;

namespace POPsAPI
{
    public static class Initializer
    {
        public class ApiConfig
        {
            public int DpTimeout { get; set; }
        }

        public static void Init(ApiConfig config, OrdCommon orddisp)
        {
        }
    }
}

namespace POPsAPI.Common
{
    public class OrdCommon
    {
    }

    public static class REST_Helper
    {
        public static IPEndPoint GetSignalREndPoint() =>
            new IPEndPoint(IPAddress.Parse(clsUtil.readini("SIGNALR", "IP")), int.Parse(clsUtil.readini("SIGNALR", "PORT")));
    }
}
