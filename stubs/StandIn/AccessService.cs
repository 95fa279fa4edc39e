// Stand-in for the program's e-mail access service (tiendita-local-acceso).
namespace StandIn;

public static class AccessService
{
    public static void Map(WebApplication app)
    {
    }
}
