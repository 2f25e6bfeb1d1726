/*
 * Three call modes stored in a byte: Call, Dot and Use.
 */
namespace Logos
{
    public enum FnCallMode : byte { Call, Dot, Use }
}
