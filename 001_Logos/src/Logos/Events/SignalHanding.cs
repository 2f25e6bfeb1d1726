/*
 * Declares the handler for turtle interactions, which TurtleControl queues as ONTURTLEINTERACTION.
 */
namespace Logos
{
    public delegate void TurtleInteractionEventHandler(object sender, TurtleInteractionEventArgs ev);
}
