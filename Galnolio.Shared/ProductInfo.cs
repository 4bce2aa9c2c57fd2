/*
 * Holds the product version as a const, which is copied into callers at compile time.
 */
namespace Galnolio.Shared;

public static class ProductInfo
{
    public const string Version = "1.11.1";
}
