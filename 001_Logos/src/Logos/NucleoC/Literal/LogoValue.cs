/*
 * Runs function or action tasks; TurtleControl does this under its Workspace lock.
 */
namespace Logos
{
    public interface ILogoObject
    {
        object Execute(FunctionTask todo, object[] arguments);
        void Execute(ActionTask todo, object[] arguments);
    }
}
