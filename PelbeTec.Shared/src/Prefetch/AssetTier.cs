/*
 * Three asset categories; with default numbering, Image is 0, Media 1, Other 2.
 */
namespace PelbeTec.Shared.Prefetch;

public enum AssetTier
{
    Image,
    Media,
    Other
}
