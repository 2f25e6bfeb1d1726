/*
 * Stacks named items beside a native array holding each item's Hash, so lookups compare integers.
 * A second native array records nested frame starts. TagFrame records the current Count;
 * LeaveFrame drops everything above the top frame's start; MergeFrame folds the top frame into the
 * one below. Both arrays grow by half their size up to fixed caps and throw on reaching a cap. The
 * finalizer frees the native memory.
 */
using System;
using System.Runtime.InteropServices;

namespace Logos
{
  internal sealed class SlimStack<T> where T : class, INamed
  {
    /// <summary>
    /// frames[i] is the Count at the moment frame i was tagged.
    /// </summary>
    private unsafe int* frames;
    private int frames_size;
    private unsafe int* hashes;
    private T[] data;

    private static readonly int maxSize
     = 1 << 20;
    private static readonly int maxLevels
      = 1 << 15;
    private const string msgUnderflow
      = "SlimStack underflow.";
    private const string msgOverflow
      = "SlimStack overflow.";
    private const string msgOutOfRange
      = "Out of the SlimStack range.";
    private const string msgEmpty
      = "SlimStack empty.";
    private const int defFrameSize = 8;

    private int frameCount;
    private int topFrameBase;

    public int Count { get; private set; }
    public int Capacity
    { get { return data.Length; } }
    public int FrameCount
    { get { return frameCount; } }

    public unsafe SlimStack(int iniSize = 1 << 9)
    {
      // Clamped to the range 16 to 2^20.
      if (iniSize < (1 << 4))
        iniSize = 1 << 4;
      else if (iniSize > maxSize)
        iniSize = maxSize;

      Count = 0;
      data = new T[iniSize];

      frames_size = defFrameSize;
      int bsize = sizeof(int) * frames_size;
      frames = (int*)Marshal.AllocHGlobal(bsize).ToPointer();

      bsize = sizeof(int) * iniSize;
      hashes
        = (int*)Marshal.AllocHGlobal(bsize).ToPointer();
    }

    unsafe ~SlimStack()
    {
      Marshal.FreeHGlobal(new IntPtr(frames));
      Marshal.FreeHGlobal(new IntPtr(hashes));
    }

    public unsafe int TopFrameSize
    { get { return Count - frames[frameCount - 1]; } }

    /// <summary>
    /// The frame array grows 8 -&gt; 12 -&gt; 18 as frames fill. It grows as soon as it becomes
    /// full, so the next tag always has a slot.
    /// </summary>
    public unsafe void TagFrame(int count)
    {
      frames[frameCount++] = count;
      topFrameBase = count;

      if (frameCount == frames_size)
      {
        int nsize = frames_size + (frames_size >> 1);
        if (nsize > maxLevels)
          nsize = maxLevels;

        if (nsize != frames_size)
        {
          frames_size = nsize;
          frames = (int*)Marshal.ReAllocHGlobal
            ((IntPtr)frames, (IntPtr)(sizeof(int) * frames_size));
        }
        else
          throw new InvalidOperationException(msgOverflow);
      }
    }

    public void TagFrame()
    {
      TagFrame(Count);
    }

    /// <summary>
    /// Restores the base of the enclosing frame, then pops back to the left frame's start.
    /// </summary>
    public unsafe void LeaveFrame()
    {
      int popTo = frames[--frameCount];
      topFrameBase = frames[frameCount - 1];
      PopTo(popTo);
    }

    /// <summary>
    /// Walks the top frame downward. An item whose hash already exists in the enclosing frame
    /// overwrites that older entry and is removed by shifting; any other item stays and joins the
    /// enclosing frame. Example: frames [0,1] with items [a(h1), a2(h1), b(h2)] become [a2, b].
    /// </summary>
    public unsafe void MergeFrame()
    {
      int prev = frames[--frameCount];
      int curr = Count;
      topFrameBase = frames[frameCount - 1];

      while (curr > prev)
      {
        int hash = hashes[--curr];

        for (int jj = topFrameBase; jj < prev; jj++)
          if (hashes[jj] == hash)
          {
            data[jj] = data[curr];

            // Псевдоподъем
            for (int kk = curr; kk < Count - 1; kk++)
            {
              hashes[kk] = hashes[kk + 1];
              data[kk] = data[kk + 1];
            }

            data[--Count] = default(T);
            break;
          }
      }
    }

    /// <summary>
    /// Grows as soon as the last slot is filled, so the next push always has room.
    /// </summary>
    public unsafe void Push(T obj)
    {
      hashes[Count] = obj.Hash;

      data[Count++] = obj;

      if (Count == data.Length)
      {
        int nsize = data.Length + (data.Length >> 1);
        if (nsize > maxSize)
          nsize = maxSize;

        if (nsize != data.Length)
        {
          var nbuf = new T[nsize];
          Array.Copy(data, nbuf, data.Length);
          data = nbuf;

          hashes = (int*)Marshal.ReAllocHGlobal
            ((IntPtr)hashes, (IntPtr)(sizeof(int) * nsize));
        }
        else
          throw new InvalidOperationException(msgOverflow);
      }
    }

    /// <summary>
    /// Stale hashes above Count are harmless because searches stop at Count.
    /// </summary>
    public void PopTo(int c)
    {
      if (Count > c)
      {
        Array.Clear(data, c, Count - c);  // Освобождаем ссылки, чтобы не затягивать сборку мусора
        Count = c;
      }
    }

    /// <summary>
    /// The released slot is nulled so the popped item can be collected.
    /// </summary>
    public T Pop()
    {
      var d = data[--Count];
      data[Count] = default(T);
      return d;
    }

    public T Peek()
    { return data[Count - 1]; }

    /// <summary>
    /// Scans from the top, so the most recent item with a hash wins.
    /// </summary>
    public unsafe bool HasHash(int hash)
    {
      long jj = Count;

      while (jj > 0)
        if (hashes[--jj] == hash)
          return true;

      return false;
    }

    public unsafe T ByHash(int hash)
    {
      long jj = Count;

      while (jj > 0)
      {
        if (hashes[--jj] == hash)
          return data[jj];
      }
      return default(T);
    }

    /// <summary>
    /// Searches only the top frame; it needs at least one tagged frame.
    /// </summary>
    public unsafe T ByHashLocal(int hash)
    {
      long jj = Count;
      long nn = frames[frameCount - 1];

      while (jj > nn)
      {
        if (hashes[--jj] == hash)
          return data[jj];
      }
      return default(T);
    }

    /// <summary>
    /// Index 0 is the top item.
    /// </summary>
    public T this[int index]
    { get { return data[Count - index - 1]; } }

    public T AtBaseIndex(int index)
    { return data[index]; }

    public T AtFrameIndex(int index)
    { return data[topFrameBase + index]; }

    /// <summary>
    /// Shifts later items down, keeping their order.
    /// </summary>
    public unsafe void RemoveNthFromBase(int index)
    {
      for (int jj = index; jj < Count - 1; jj++)
      {
        hashes[jj] = hashes[jj + 1];
        data[jj] = data[jj + 1];
      }

      data[--Count] = default(T);
    }
  }
}
