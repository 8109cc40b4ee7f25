// Stand-in for the support suite's shared library (IXVEVO.SupportFramework.SupportUtils):
// only the member that WarrantyObjectChecker calls.
using System.Net;

namespace IXVEVO.SupportFramework.SupportUtils
{
    public static class SslProtocolUtil
    {
        public static void SetSecurityProtocol()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }
    }
}
