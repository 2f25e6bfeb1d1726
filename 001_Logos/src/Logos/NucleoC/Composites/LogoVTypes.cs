/*
 * Procedure argument kinds: required, optional or the rest.
 */
namespace Logos
{
    public enum ArgumentType { Required, Optional, Rest }
}
