/*
 * Background modes; ColorBkg and ImageBkg are aliases of Color and Image.
 */
namespace Logos
{
    public enum BkgMode { Color, Image, Fx, ColorBkg = Color, ImageBkg = Image }
}
