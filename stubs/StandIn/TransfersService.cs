// Stand-in for the program's branch transfer service (tiendita-local-traspasos).
namespace StandIn;

public static class TransfersService
{
    public static void Map(WebApplication app)
    {
    }
}
