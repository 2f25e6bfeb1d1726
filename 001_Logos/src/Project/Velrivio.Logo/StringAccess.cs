/*
 * Runtime helpers for compiled Logo code. GetChar overloads take one character of a string by an
 * index given as a number, a numeric string or a Promise, and turn each index into a double before
 * indexing. ObjectToString and TryToWord turn values into words, formatting doubles with
 * Configuration.NumFormat. Promise wraps a Task whose result is waited for once and stored as a
 * value copy, and its equality compares resolved results through Variable.DynamicEqual.
 * FunctionTask and ActionTask pair a Workspace-and-arguments delegate with a MemberCallMode.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;

namespace Logos
{
	#pragma warning disable 1591

	public static class StringAccess
	{
		public static string GetChar(this string s, double dindex)
		{
			int index = (int)dindex;
			string ret;
			// The index must be whole and is zero-based: 2.0 gives index 2 and the third
			// character, while 2.5 leaves a difference of 0.5 and throws LogoRunException. An
			// out-of-range index becomes an IndexOutOfRangeException that names the index.
			if (dindex - index == 0)
			{
				try {
					ret = s.Substring(index, 1);
				}
				catch (ArgumentOutOfRangeException) {
					throw new IndexOutOfRangeException(String.Format(Variables.VariableMessages.OutOfRange, index));
				}
			}
			else
				throw new LogoRunException(String.Format(ParserMessages.ExpectedInteger1, dindex.ToString(Configuration.NumFormat)), null);
			return ret;
		}

		public static string GetChar(this string s, string sindex)
		{
			double dindex;
			// The index string is parsed with Float style and NumFormat, so "3" becomes 3.0.
			// Unparsable text throws ExpectedNumEquivalent.
			if (Double.TryParse(sindex, System.Globalization.NumberStyles.Float, Configuration.NumFormat, out dindex))
				return GetChar(s, dindex);
			throw new LogoRunException(ParserMessages.ExpectedNumEquivalent, null);
		}

		public static string GetChar(this string s, object obj)
		{
			Promise p = obj as Promise;
			// A Promise is resolved before the type dispatch, which blocks until its task
			// finishes.
			if (p != null) obj = p.Result();

			if (obj is double)
				return GetChar(s, (double)obj);

			string sindex = obj as string;
			if (sindex != null)
				return GetChar(s, sindex);

			throw new LogoRunException(ParserMessages.ExpectedNumEquivalent, null);
		}

		public static string GetChar(this string s, double dindex, int origin)
		{
			int index = (int)dindex;
			string ret;
			if (dindex - index == 0)
			{
				try {
					// Origin shifts the base: with origin 1, index 1 reads Substring(0, 1), the
					// first character. The error message reports the unshifted index.
					ret = s.Substring(index - origin, 1);
				}
				catch (ArgumentOutOfRangeException) {
					throw new IndexOutOfRangeException(String.Format(Variables.VariableMessages.OutOfRange, index));
				}
			}
			else
				throw new LogoRunException(String.Format(ParserMessages.ExpectedInteger1, dindex.ToString(Configuration.NumFormat)), null);
			return ret;
		}

		public static string GetChar(this string s, string sindex, int origin)
		{
			double dindex;
			if (Double.TryParse(sindex, System.Globalization.NumberStyles.Float, Configuration.NumFormat, out dindex))
				return GetChar(s, dindex, origin);
			throw new LogoRunException(ParserMessages.ExpectedNumEquivalent, null);
		}

		public static string GetChar(this string s, object obj, int origin)
		{
			Promise p = obj as Promise;
			if (p != null) obj = p.Result();

			if (obj is double)
				return GetChar(s, (double)obj, origin);

			string sindex = obj as string;
			if (sindex != null)
				return GetChar(s, sindex, origin);

			throw new LogoRunException(ParserMessages.ExpectedNumEquivalent, null);
		}

		public static string ObjectToString(object obj)
		{
			if (obj == null) return String.Empty;

			if (obj is double) return ((double)obj).ToString(Configuration.NumFormat);

			return obj.ToString();
		}

		/// <summary>
		/// Для слов, чисел и логических значений возвращает слова,
		/// для прочего - null.
		/// </summary>
		public static string TryToWord(object obj)
		{
			Promise p = obj as Promise;
			if (p != null) obj = p.Result();

			string s = obj as string;
			if (s == null)
			{
				// Booleans become "True" or "False" through bool.ToString, and any other type
				// yields null.
				if (obj is double)
					s = ((double)obj).ToString(Configuration.NumFormat);
				else if (obj is bool)
					s = obj.ToString();
			}
			return s;
		}
	}

	public sealed class Promise : IVCloneable
	{
		private Task<object> task;
		private object ctx;

		/// <summary>
		/// The realized flag is set in finally, so later calls return the stored value without
		/// waiting again, even after a failed wait or copy has left the value null.
		/// </summary>
		private volatile bool realized;
		private object valueCopy;
		
		public static readonly MethodInfo m_Result = typeof(Promise).GetMethod("Result");

		
		public Promise(Task<object> result, object context = null)
		{
			this.task = result;
			this.ctx = context;
		}

		/// <summary>
		/// The copy shares the same task but carries the new context and its own unrealized state,
		/// so it resolves and copies the value on its own.
		/// </summary>
		public object GetValueCopy(object context, List<object> refs)
		{
			return new Promise(task, context);
		}

		public object Result()
		{
			if (!realized) {
				object result = null;
				try {
					// The wait can be cancelled through DisposeAllToken. A cancellation or a task
					// failure is caught and leaves the value null.
					task.Wait(TurtleControl.DisposeAllToken);
					result = task.Result;
					if (result != null)
						valueCopy = Variable.GetValueCopy(result, ctx, null);
				}
				catch {
					valueCopy = null;
				}
				finally {
					realized = true;
				}
			}
			return valueCopy;
		}

		public static bool operator ==(Promise p1, Promise p2)
		{
			// Two null references are equal and a single null is unequal. Otherwise both promises
			// are resolved and their results compared with DynamicEqual.
			if (Object.ReferenceEquals(p1, null))
			{
				if (Object.ReferenceEquals(p2, null))
					return true;
				return false;
			}

			if (Object.ReferenceEquals(p2, null))
				return false;

			return Variable.DynamicEqual(p1.Result(), p2.Result());
		}

		public static bool operator !=(Promise p1, Promise p2)
		{
			return !(p1 == p2);
		}

		public override int GetHashCode()
		{
			return Result().GetHashCode();
		}

		public override bool Equals(object obj)
		{
			return obj != null && Variable.DynamicEqual(Result(), obj);
		}
	}

	/// <summary>
	/// Обертка функции с режимом вызова.
	/// </summary>
	public struct FunctionTask
	{ 
		private Func<Workspace, object[], object> f; 
		private MemberCallMode callMode;
		
		public Func<Workspace, object[], object> F { get { return f; } }
		public MemberCallMode CallMode { get { return callMode; } }

		/// <summary>
		/// The call mode defaults to MemberCallMode.None when it is omitted.
		/// </summary>
		public FunctionTask(Func<Workspace, object[], object> todo, MemberCallMode mode = MemberCallMode.None) 
		{ 
			f = todo; 
			callMode = mode;
		}
	}

	/// <summary>
	/// Обертка процедуры, см. также FunctionTask.
	/// </summary>
	public struct ActionTask
	{
		private Action<Workspace, object[]> a; 
		private MemberCallMode callMode;
		
		public Action<Workspace, object[]> A { get { return a; } }
		public MemberCallMode CallMode { get { return callMode; } }

		public ActionTask(Action<Workspace, object[]> todo, MemberCallMode mode = MemberCallMode.None) 
		{ 
			a = todo; 
			callMode = mode;
		}
	}

	#pragma warning restore 1591
}
