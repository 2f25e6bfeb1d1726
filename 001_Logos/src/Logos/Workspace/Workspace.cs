/*
 * Stores and finds interpreter variables in four scopes: system and shared stores reached through
 * static members, plus a global store and a frame-based local stack that belong to each workspace.
 * Every store is keyed by the hash of the lowercased name, so name lookups ignore case. Entering a
 * local frame tags both the virtual function frames and the local variable stack, and leaving one
 * pops both, so the enter and leave calls must pair. The class also routes setting changes into
 * world parameters, keeps a stack of repeat counters and tracks a pending-output flag.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;

namespace Logos
{
	public sealed partial class Workspace : IDisposable
	{
		/// <summary>
		/// Turns a named setting change into a world-parameter update and ignores any other name.
		/// The value must already have the cast type: scale and center values unbox as double, and
		/// refresh and antialiasing unbox as bool. Any other boxed type throws
		/// InvalidCastException.
		/// </summary>
		public static void PoolConfigChanged(object sender, ValueChangeEventArgs e)
		{
			switch (e.Name)
			{
				case "scale_x":
					Workspace.OnGuiWorldChange(sender, (double)e.Value, WorldParameter.ScaleX);
					break;

				case "scale_y":
					Workspace.OnGuiWorldChange(sender, (double)e.Value, WorldParameter.ScaleY);
					break;

				case "center_x":
					Workspace.OnGuiWorldChange(sender, (double)e.Value, WorldParameter.CenterX);
					break;

				case "center_y":
					Workspace.OnGuiWorldChange(sender, (double)e.Value, WorldParameter.CenterY);
					break;

				case "refresh":
					Workspace.OnGuiWorldChange(sender, (bool)e.Value, WorldParameter.Refresh);
					break;

				case "antialiasing":
					Workspace.OnGuiWorldChange(sender, (bool)e.Value, WorldParameter.Antialiasing);
					break;
			}
		}

		#region System Variables
		public static bool HasSystemVariable(int hash)
		{
			return systemVariables.ContainsKey(hash);
		}
		public static bool HasSystemVariable(string name)
		{
			// Hashing the lowercased name makes "Width" and "width" the same entry. Only the hash
			// is stored as the key, so two different names with equal hashes would share one
			// entry.
			int hash = name.ToLower().GetHashCode();
			return systemVariables.ContainsKey(hash);
		}
		public static object GetSystemVarValue(int hash)
		{
			Variable val;
			if (systemVariables.TryGetValue(hash, out val))
				return val.Value;

			return null;
		}
		public static object GetSystemVarValue(string name)
		{
			return GetSystemVarValue(name.ToLower().GetHashCode());
		}
		/// <summary>
		/// Only updates a system variable that already exists and never adds one. The new value
		/// must have exactly the same runtime type as the stored one, so storing an int where a
		/// double is held returns false. On success the stored Variable object is changed in place.
		/// </summary>
		public static bool SetSystemVariable(Variable v)
		{
			Variable lval;
			if (systemVariables.TryGetValue(v.Hash, out lval))
				if (lval.Value.GetType() == v.Value.GetType())
				{
					lval.Value = v.Value;
					return true;
				}
			return false;
		}
		public static bool SetSystemVariable(string name, object val)
		{
			Variable lval;
			int hash = name.ToLower().GetHashCode();
			
			if (systemVariables.TryGetValue(hash, out lval) && lval.Value.GetType() == val.GetType())
			{
				lval.Value = val;
				return true;
			}

			return false;
		}
		#endregion

		#region Shared Variables
		public static int SharedVariablesCount
		{
			get
			{
				return sharedVariables.Count;
			}
		}
		/// <summary>
		/// ElementAt walks the dictionary's enumeration, so index order is not insertion order. An
		/// index out of range gives null through the catch instead of throwing.
		/// </summary>
		public static Variable SharedVariableByIndex(int index)
		{
			Variable v;
			
			try
			{
				v = sharedVariables.ElementAt(index).Value;
			}
			catch
			{
				v = null;
			}

			return v;
		}
		public static Variable SharedVariable(int hash)
		{
			Variable v;
			sharedVariables.TryGetValue(hash, out v);
			return v;
		}
		public static Variable SharedVariable(string name)
		{
			Variable v;
			int hash = name.ToLower().GetHashCode();
			sharedVariables.TryGetValue(hash, out v);
			return v;
		}
		public static bool HasSharedVariable(int hash)
		{
			return sharedVariables.ContainsKey(hash);
		}
		public static bool HasSharedVariable(string name)
		{
			int hash = name.ToLower().GetHashCode();
			return sharedVariables.ContainsKey(hash);
		}
		public void AllocateSharedVariable(string name)
		{
			int hash = name.ToLower().GetHashCode();
			// GetOrAdd keeps an existing variable and its value, so allocating the same name twice
			// does not reset it.
			sharedVariables.GetOrAdd(hash, h => new Variable(name, h));
		}
		/// <summary>
		/// Numbers in the list become names through the configured number format, so a list item 5
		/// makes a variable named by its formatted text. Any other non-string item sets Error and
		/// returns false, and names handled before it stay allocated. The lock makes the whole
		/// batch exclusive only against other code that locks the same dictionary.
		/// </summary>
		public bool AllocateSharedVariables(LogoList names)
		{
			lock (sharedVariables)
			{
				for (int i = 0; i < names.Count; ++i)
				{
					object o = names[i];
					string vname = o as string;

					if (vname == null)
					{
						if (o is double)
							vname = ((double)o).ToString(Configuration.NumFormat);
						else
						{
							Error = o.ToString() + ": " + ParserMessages.ExpectedString;
							return false;
						}
					}

					int hash = vname.ToLower().GetHashCode();
					sharedVariables.GetOrAdd(hash, h => new Variable(vname, h));
				}
			}

			return true;
		}
		public static void SetSharedVariable(Variable v)
		{
			// For a new hash the passed object itself is stored. For an existing hash the lambda
			// receives the stored Variable, and only the value is copied into it, so other holders
			// of that object see the change.
			sharedVariables.AddOrUpdate(v.Hash, v, (h, vnew) =>
				{
					vnew.Value = v.Value;
					return vnew;
				});
		}
		public static void SetSharedVariable(string name, object val)
		{
			int hash = name.ToLower().GetHashCode();

			sharedVariables.AddOrUpdate(hash, h => new Variable(name, h, val),
				(h, v) =>
				{
					v.Value = val;
					return v;
				});
		}
		#endregion

		#region Global Variables
		public int GlobalVariablesCount
		{
			get
			{
				return globalVariables.Count;
			}
		}

		public Variable GlobalVariableByIndex(int index)
		{
			// Unlike the shared version there is no catch, so an index out of range throws.
			return globalVariables.ElementAt(index).Value;
		}
		public Variable GlobalVariable(int hash)
		{
			Variable v;
			globalVariables.TryGetValue(hash, out v);
			return v;
		}
		public Variable GlobalVariable(string name)
		{
			Variable v;
			int hash = name.ToLower().GetHashCode();
			globalVariables.TryGetValue(hash, out v);
			return v;
		}
		public bool HasGlobalVariable(int hash)
		{
			return globalVariables.ContainsKey(hash);
		}
		public bool HasGlobalVariable(string name)
		{
			int hash = name.ToLower().GetHashCode();
			return globalVariables.ContainsKey(hash);
		}
		public void AllocateGlobalVariable(string name)
		{
			int hash = name.ToLower().GetHashCode();
			globalVariables.GetOrAdd(hash, h => new Variable(name, h));
		}
		public bool AllocateGlobalVariables(LogoList names)
		{
			lock (globalVariables)
			{
				for (int i = 0; i < names.Count; ++i)
				{
					object o = names[i];
					string vname = o as string;

					if (vname == null)
					{
						if (o is double)
							vname = ((double)o).ToString(Configuration.NumFormat);
						else
						{
							Error = o.ToString() + ": " + ParserMessages.ExpectedString;
							return false;
						}
					}

					int hash = vname.ToLower().GetHashCode();
					globalVariables.GetOrAdd(hash, h => new Variable(vname, h));
				}
			}

			return true;
		}
		public void SetGlobalVariable(Variable v)
		{
			globalVariables.AddOrUpdate(v.Hash, v, (h, vnew) =>
				{
					vnew.Value = v.Value;
					return vnew;
				});
		}
		/// <summary>
		/// Takes a precomputed hash so callers can avoid hashing again. The hash must equal the
		/// lowercased name's hash, or lookups by name will not find the variable.
		/// </summary>
		public void SetGlobalVariable(string name, int hash, object val)
		{
			globalVariables.AddOrUpdate(hash, h => new Variable(name, h, val),
				(h, v) =>
				{
					v.Value = val;
					return v;
				});
		}
		public void SetGlobalVariable(string name, object val)
		{
			int hash = name.ToLower().GetHashCode();
			SetGlobalVariable(name, hash, val);
		}
		#endregion

		#region Stack Management
		public int FrameDepth
		{
			get
			{
				return localVariables.FrameCount;
			}
		}

		public int LocalDepth
		{
			get
			{
				return localVariables.TopFrameSize;
			}
		}
		
		public int StackTotalDepth
		{
			get
			{
				return localVariables.Count;
			}
		}
		#endregion

		#region Repcount Operations
		public void RepCounterInit()
		{
			// Each repeat pushes its own counter, which starts at the configured origin value, so
			// nested repeats count separately. Every Init needs a matching Clear, because Inc and
			// RepCounter always act on the top counter.
			repCounters.Push(new RepCounterState(Configuration.DefOriginValue));
		}
		public void RepCounterInc()
		{
			repCounters.Peek().State++;
		}
		public void RepCounterClear()
		{
			repCounters.Pop();
		}
		public double RepCounter
		{
			get
			{
				return repCounters.Peek().State;
			}
		}
		#endregion

		#region Misc
		public void OutputRequest()
		{
			PendingOutput = true;
		}
		public void CancelOutputReq()
		{
			PendingOutput = false;
		}
		public bool PendingOutput { get; private set; }
		/// <summary>
		/// Also sets a flag that stops LeaveLocalFrame from clearing the output request, so the
		/// request survives while frames unwind.
		/// </summary>
		public void DestroyRequest()
		{
			destroyRequested = true;
			OutputRequest();
		}

		/// <summary>
		/// Tags the virtual function frame first and then the local one. An exception from either
		/// is stored in Error and Exception as a LogoRunException, with the stack-overloaded
		/// message ahead of the original text, and then thrown.
		/// </summary>
		public void EnterLocalFrame()
		{
			try
			{
				VirtualFunctions.TagFrame();
				localVariables.TagFrame();
			}
			catch (Exception e)
			{
				Error = Functions.FunctionMessages.StackOverloaded + Environment.NewLine + e.Message;
				Exception = new LogoRunException(Error, null);
				throw Exception;
			}
		}
		public void EnterLocalFrame(int frameTag)
		{
			try
			{
				VirtualFunctions.TagFrame();
				localVariables.TagFrame(frameTag);
			}
			catch (Exception e)
			{
				Error = Functions.FunctionMessages.StackOverloaded + Environment.NewLine + e.Message;
				Exception = new LogoRunException(Error, null);
				throw Exception;
			}
		}
		public void LeaveLocalFrame()
		{
			localVariables.LeaveFrame();
			// Leaving a frame drops a pending output request unless destruction was requested.
			if (!destroyRequested)
				PendingOutput = false;
			VirtualFunctions.LeaveFrame();
		}
		public void TagLocalFrame(int frameTag)
		{
			localVariables.TagFrame(frameTag);
		}
		public void MergeLocalFrame()
		{
			localVariables.MergeFrame();
		}
		public Variable StackVariableByBaseIndex(int index)
		{
			// The bounds check uses the whole stack count, so an index out of range returns null
			// instead of reaching the stack.
			if (index >= 0 && index < localVariables.Count)
				return localVariables.AtBaseIndex(index);
			return null;
		}
		public Variable StackVariable(int hash)
		{
			Variable v = localVariables.ByHash(hash);
			
			return v;
		}
		public Variable StackVariable(string name)
		{
			return localVariables.ByHash(name.ToLower().GetHashCode());
		}
		public bool HasStackVariable(int hash)
		{
			Variable v = localVariables.ByHash(hash);
			return !ReferenceEquals(v, null);
		}
		public bool HasStackVariable(string name)
		{
			return HasStackVariable(name.ToLower().GetHashCode());
		}
		#endregion

		#region Local scope Variables
		public Variable LocalVariableByIndex(int index)
		{
			// Index 0 is the last variable in the top frame: pos = LocalDepth - index - 1. With 3
			// top-frame variables, index 0 gives position 2, and index 3 gives -1, which returns
			// null.
			int pos = LocalDepth - index - 1;

			if (pos >= 0)
			{
				var v = localVariables[pos];
				return v;
			}

			return null;
		}
		public object GetLocalVarVal(int index)
		{
			var v = LocalVariableByIndex(index);

			if (!ReferenceEquals(v, null))
				return v.Value;

			return null;
		}
		public Variable LocalVariableByBaseIndex(int index)
		{
			return localVariables.AtFrameIndex(index);
		}
		public object GetLocalVarValByBaseIndex(int index)
		{
			return localVariables.AtFrameIndex(index).Value;
		}
		public Variable LocalVariableByHash(int hash)
		{
			var v = localVariables.ByHashLocal(hash);
			return v;
		}
		public Variable LocalVariable(string name)
		{
			return LocalVariableByHash(name.ToLower().GetHashCode());
		}
		/// <summary>
		/// Uses the same ByHashLocal lookup as LocalVariableByHash, so the two agree on which names
		/// exist.
		/// </summary>
		public bool HasLocalVariable(int hash)
		{
			Variable v = localVariables.ByHashLocal(hash);
			return !ReferenceEquals(v, null);
		}
		public bool HasLocalVariable(string name)
		{
			return HasLocalVariable(name.ToLower().GetHashCode());
		}
		public void PutLocalVariable(Variable v)
		{
			localVariables.Push(v);
		}
		#endregion
	}

}
