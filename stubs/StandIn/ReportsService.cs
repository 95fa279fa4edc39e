// Stand-in for the program's e-mail report service (tiendita-local-informes).
namespace StandIn;

public static class ReportsService
{
    public static void Map(WebApplication app)
    {
    }
}
