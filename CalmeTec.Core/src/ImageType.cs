/*
 * Names image formats; Unknown is the default, zero-valued member.
 */
namespace CalmeTec.Core
{
    public enum ImageType
    {
        Unknown,
        PNG,
        JPG,
        GIF
    }
}
