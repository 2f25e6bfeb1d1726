/*
 * Key and mouse handler types for ITurtleGrfxInOut's input events.
 */
using System.Windows;

namespace Logos
{
    public delegate void KeyActionEventHandler(object sender, KeyActionEvArgs ev);
    public delegate void MouseActionEventHandler(object sender, MouseActionEvArgs ev);
}
