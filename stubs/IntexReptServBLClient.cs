// Stand-in for the client of the report service that the host hands in as "proxy"; no member of it
// is called, so it is empty.
namespace ReflectionStudio.Core
{
    public class IntexReptServBLClient
    {
    }
}
