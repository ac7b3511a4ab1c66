/*
 * Names the HTTP header that carries a service key on calls between services.
 */
namespace Casino.Shared;

/// <summary>Conventions for service-to-service calls.</summary>
public static class InternalApi
{
    public const string ServiceKeyHeader = "X-Service-Key";
}
