/*
 * Declares the four GET operations the web host exposes; each returns a raw stream so its bytes go
 * out as written, and missing query values arrive as null, 0 or false.
 */
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace GarneLio
{
    [ServiceContract]
    public interface IGarneLio
    {
         [OperationContract] [WebGet]
         Stream dalvivan(string ip, int port, string command, string callback, bool keepOpen, int timeout);

         [OperationContract][WebGet]
         Stream getinfo(string callback);

         [OperationContract][WebGet]
         Stream dlnadiscovery(string callback, int discoveryTime, string discoveryMode);

         [OperationContract][WebGet]
         Stream gcdiscovery(string callback, int discoveryTime, string discoveryMode);
    }
}
