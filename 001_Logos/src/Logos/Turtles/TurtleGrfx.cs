/*
 * Byte-sized world settings: scale and center per axis, antialiasing, refresh.
 */
using System.Windows;

namespace Logos
{
    public enum WorldParameter : byte { ScaleX, ScaleY, ScaleXY, CenterX, CenterY, CenterXY, Antialiasing, Refresh }
}
