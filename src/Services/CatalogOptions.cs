/*
 * Holds a single process-wide flag, EmptyOnCreate, that callers set and read.
 */
namespace RdpMAN.Services;

public static class CatalogOptions
{
    public static bool EmptyOnCreate { get; set; }
}
