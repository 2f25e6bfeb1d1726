/*
 * Member-call flags, plus interfaces that turn a member call into a task.
 */
using System;


namespace Logos
{
    /// <summary>
    /// None is 0, and the other two are separate bits that can be combined.
    /// </summary>
    [Flags] public enum MemberCallMode { None = 0, PreferRemoteCall = 1, OnlyOnRemoteObject = 2 }

    public interface IMemberActionCall : IMemberCall
    {
        ActionTask ConvertToMemberCall();
    }
    public interface IMemberFunctionCall : IMemberCall
    {
        FunctionTask ConvertToMemberCall();
    }
    public interface IMemberCall
    {
    }
}
