/*
 * Chooses which sources FindAllImages scans: img tags, CSS (linked and inline), or both.
 */
namespace CalmeTec.Core
{
    public enum FindImageType
    {
        All,
        ImgOnly,
        CssOnly
    }
}
