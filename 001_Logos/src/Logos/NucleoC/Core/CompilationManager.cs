using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Logos
{
    /// <summary>
    /// Postpones the compiling of TO...END bodies to the end of the ParseScan of the
    /// parser that met them, so that forward references and mutual recursion resolve.
    /// </summary>
    public static class CompilationManager
    {
        private sealed class Entry
        {
            public readonly Parser Context;
            public readonly Func<object, string> Compile;
            public readonly Action<string> OnError;
            public Entry(Parser context, Func<object, string> compile, Action<string> onError)
            {
                Context = context;
                Compile = compile;
                OnError = onError;
            }
        }

        private static readonly List<Entry> queue = new List<Entry>();

        public static void Enqueue(Parser context, Func<object, string> compile, Action<string> onError)
        {
            lock (queue) queue.Add(new Entry(context, compile, onError));
        }

        /// <summary>
        /// Compiles all bodies queued under the context or one of its children, one after another in
        /// their order; a body that waits (USE of a body of the same input not compiled yet) lets the
        /// next ones start beside it, so that it does not wait for ever.
        /// </summary>
        /// <returns>The joined error messages, empty if all bodies compiled.</returns>
        public static string Compile(Parser context, CancellationToken ct)
        {
            List<Entry> entries = Take(context);
            if (entries.Count == 0) return string.Empty;

            var results = new string[entries.Count];
            if (entries.Count == 1)
            {
                results[0] = Run(entries[0], ct);
            }
            else
            {
                var tasks = new Task<string>[entries.Count];
                for (int i = 0; i < entries.Count; i++)
                {
                    Entry entry = entries[i];
                    Thread worker = null;
                    tasks[i] = Task<string>.Factory.StartNew(
                        (c) => { worker = Thread.CurrentThread; return Run(entry, (CancellationToken)c); },
                        ct,
                        CancellationToken.None,
                        TaskCreationOptions.LongRunning,
                        TaskScheduler.Default);
                    // a body reads the output type of the bodies before it: those must be done, or waiting
                    while (!tasks[i].Wait(10))
                    {
                        Thread w = worker;
                        if (w != null && (w.ThreadState & ThreadState.WaitSleepJoin) != 0) break;
                    }
                }
                Task.WaitAll(tasks);
                for (int i = 0; i < tasks.Length; i++) results[i] = tasks[i].Result;
            }

            var errors = new List<string>();
            for (int i = 0; i < entries.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(results[i])) continue;
                entries[i].OnError(results[i]);
                errors.Add(results[i]);
            }
            return string.Join(Environment.NewLine, errors);
        }

        /// <summary>
        /// Discards the bodies queued under the context or one of its children.
        /// </summary>
        public static void Drop(Parser context)
        {
            Take(context);
        }

        private static string Run(Entry entry, CancellationToken ct)
        {
            try
            {
                return entry.Compile(ct);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        private static List<Entry> Take(Parser context)
        {
            var taken = new List<Entry>();
            lock (queue)
            {
                for (int i = 0; i < queue.Count; i++)
                {
                    if (IsUnder(queue[i].Context, context))
                    {
                        taken.Add(queue[i]);
                        queue.RemoveAt(i--);
                    }
                }
            }
            return taken;
        }

        private static bool IsUnder(Parser p, Parser context)
        {
            for (; p != null; p = p.Parent)
                if (ReferenceEquals(p, context)) return true;
            return false;
        }
    }
}
