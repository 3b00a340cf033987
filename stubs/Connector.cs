// Plain stand-in for the host integration service's base class. The host
// itself is not part of this repository; this gives the connector its one
// overridable member so that it builds and runs outside the host.
namespace DynamicwebServiceClass
{
    public abstract class Connector
    {
        public abstract string ProcessRequest(string request);
    }
}
