// Stand-in for Facturama's CFDI API (api.facturama.mx / apisandbox.facturama.mx).
namespace StandIn;

public static class Facturama
{
    public static void Map(WebApplication app)
    {
    }
}
