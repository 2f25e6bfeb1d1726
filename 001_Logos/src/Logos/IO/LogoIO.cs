/*
 * Language codes start at 1, so PL=1, EN=2 and IT=3.
 */
namespace Logos
{
    public enum Language { PL= 1, EN, IT }
}
