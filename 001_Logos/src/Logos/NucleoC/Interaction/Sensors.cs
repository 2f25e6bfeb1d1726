/*
 * Three arc modes, Center, Left and Right, with values 0 to 2.
 */
namespace Logos
{
    public enum ArcMode { Center, Left, Right }
}
