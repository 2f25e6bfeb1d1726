/*
 * Lets code block until a named signal arrives from turtles. New either completes the event
 * immediately, when the signal is already pending, or registers it in a static wait list. The
 * pending check and the registration run under the list lock, so a concurrent Signal cannot fall
 * between them. Signal gives each arriving signal to the first registered waiter that accepts it.
 * Callers Wait and then Dispose, which unregisters the event.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Logos
{
  internal sealed class SignalWaitEvent : IDisposable
  {
    static private readonly List<SignalWaitEvent> waitList = new List<SignalWaitEvent>();

    private readonly ManualResetEventSlim signaled;
    private readonly List<TurtleControl> turtles;

    public static SignalWaitEvent New(List<TurtleControl> to_wait, string sname)
    {
      var swe = new SignalWaitEvent(sname);
      
      // Something should be observedly-atomic:
      //  swe.signaled.Set() vs waitList.Add(swe)
      lock (waitList)
      {
        foreach (var t in to_wait)
        {
          // Turtles whose signal is already pending are not waited for. If none are left, the
          // event is set at once and never listed.
          if (!t.Workspace.ResetSignal(sname))
            swe.turtles.Add(t);
        }
        if (swe.turtles.Count > 0)
          waitList.Add(swe);
        else
          swe.signaled.Set();
      }
      return swe;
    }

    public static SignalWaitEvent New(TurtleControl t, string sname)
    {
      var swe = new SignalWaitEvent(sname);
      lock (waitList)
      {
        if (!t.Workspace.ResetSignal(sname))
        {
          swe.turtles.Add(t);
          waitList.Add(swe);
        }
        else
          swe.signaled.Set();
      }
      return swe;
    }

    /// <summary>
    /// Has no turtle list, so TrySignal lets any turtle's signal with this name complete it.
    /// </summary>
    public static SignalWaitEvent New(string sname)
    {
      var swe = new SignalWaitEvent(sname);
      lock (waitList)
      {
        if (TurtleControl.ResetSignal(sname))
          swe.signaled.Set();
        else
          waitList.Add(swe);
      }
      return swe;
    }

    private SignalWaitEvent(string sname)
    {
      signaled = new ManualResetEventSlim(false);
      turtles = new List<TurtleControl>();
      Name = sname;
    }

    public bool Wait(int timeout, CancellationToken ct)
    {
      bool signaled_res = false;

      // Any value below -1 is treated as an infinite wait.
      if (timeout < -1)
        timeout = -1;

      try
      {
        signaled_res = signaled.Wait(timeout, ct);
      }
      catch (OperationCanceledException)
      { signaled_res = false; }

      return signaled_res;
    }

    /// <summary>
    /// Only the first accepting waiter consumes the signal. A waiter is removed only once every
    /// turtle it expects has signalled, and false means no waiter took the signal.
    /// </summary>
    public static bool Signal(TurtleControl t, string sname)
    {
      lock (waitList)
      {
        for (int jj = 0; jj < waitList.Count; jj++)
          if (waitList[jj].TrySignal(t, sname))
          {
            if (waitList[jj].signaled.IsSet)
              waitList.RemoveAt(jj);
            return true;
          }

        return false;
      }
    }

    // Should be called under lock (waitList) !!!
    private bool TrySignal(TurtleControl t, string name)
    {
      if (name == Name)
      {
        // An event that is already set declines the signal, leaving it for later waiters in the
        // list.
        if (signaled.IsSet)
          return false;

        if (turtles.Count > 0)
        {
          if (turtles.Remove(t))
          {
            if (turtles.Count == 0)
              signaled.Set();
            return true;
          }
        }
        else
        {
          signaled.Set();
          return true;
        }
      }
      return false;
    }

    public string Name { get; private set; }

    public void Dispose()
    {
      lock (waitList)
        waitList.Remove(this);
      signaled.Dispose();
    }
  }

  /// <summary>
  /// Collects up to size tasks in a fixed array, then waits for those stored so far. Any exception
  /// from the wait, including cancellation, is swallowed.
  /// </summary>
  public sealed class SignalTaskList
  {
    private int count;
    private Task[] tasks;

    public void Store(Task task)
    {
      lock (tasks)
        tasks[count++] = task;
    }

    public void Wait(CancellationToken ct)
    {
      Task[] ws;
      lock (tasks)
      {
        if (tasks.Length == count)
          ws = tasks;
        else
        {
          ws = new Task[count];
          Array.Copy(tasks, ws, count);
        }
      }

      try
      {
        Task.WaitAll(ws, ct);
      }
      catch
      { }
    }

    public SignalTaskList(int size)
    {
      tasks = new Task[size];
    }
  }
}
