// Stand-in for the program's cloud account, backup and shared account services (local-respaldos, local-backups, bare /api/v1).
namespace StandIn;

public static class CloudService
{
    public static void Map(WebApplication app)
    {
    }
}
