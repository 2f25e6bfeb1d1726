using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace Logos
{
	/// <summary>
	///  A class that represents a virtual table,  a lookup table for managing virtual functions (Function)
	/// </summary>
	public sealed class VTable
	{
		/// <summary>
		/// Attempts to obtain the lock on the vTable.
		/// </summary>
		/// <param name="timeout">the time in milliseconds that the process should wait to obtain the lock</param>
		/// <returns><code>true</code> if the lock was obtained, <code>false</code> if it was not</returns>
		public bool TryLock(int timeout = 50)
		{
			bool success = false;
			// The lock object is the vTable dictionary, the same one that Update, Remove, Snapshot
			// and ContentCopy lock, so holding it blocks them. Monitor is reentrant, and Unlock
			// must be called only after this returns true.
			Monitor.TryEnter(vTable, timeout, ref success);
			return success;
		}

		/// <summary>
		/// Releases the lock on the vTable Dict.
		/// </summary>
		public void Unlock()
		{
			// Monitor.Exit throws SynchronizationLockException if the calling thread does not hold
			// the lock.
			Monitor.Exit(vTable);
		}

		readonly SlimStack<VTEntry> vTableLocal = new SlimStack<VTEntry>(16);
		// these are local virtual functions that new declared within a stack frame.
		// They are resolved during the execution of the stack frame and removed from the VTable.
		// This includes both captures and exposure.
		// Note: this does NOT include exported functions, which are loaded into the vTable for all objects

		/// <summary>
		/// Increments the local stack frame but not the parent.
		/// Any functions pushed into the local stack frame will not be added to the vTable unless they are exported.
		/// </summary>
		/// <remarks>The local stack frame is an implementation detail that allows compiled compositions to
		/// implement captured functions using local scope rather than object scope. At the end of the composition,
		/// the local stack is checked for functions, and if they still exist then they are transfered to the vTable.
		/// </remarks>
		public void TagFrame()
		{
			vTableLocal.TagFrame();
		}

		/// <summary>
		/// Drops all of the functions in the called stack frame, NOT including exported functions.
		/// </summary>
		public void LeaveFrame()
		{
			vTableLocal.LeaveFrame();
		}

		/// <summary>
		/// Returns the count of functions in the vTable
		/// </summary>
		public int Count { get { return vTable.Count; } }

		static readonly int defCapacity = 16;

		/// <summary>
		/// GetMethod returns null if no overload matches, so renaming Has or Get or changing their
		/// parameter types leaves these fields null.
		/// </summary>
		public static readonly MethodInfo m_Has_int = typeof(VTable).GetMethod("Has", new Type[] { typeof(int) });

		public static readonly MethodInfo m_Has_str = typeof(VTable).GetMethod("Has", new Type[] { typeof(string) });

		public static readonly MethodInfo m_Get_int = typeof(VTable).GetMethod("Get", new Type[] { typeof(int) });

		public static readonly MethodInfo m_Get_str = typeof(VTable).GetMethod("Get", new Type[] { typeof(string) });
		readonly Dictionary<int, VTEntry> vTable;
		readonly LogoObject fThis;

		private Dictionary<int, VTEntry> ContentCopy
		{
			get
			{
				lock (vTable)
				{
					// Four slots of headroom, floored at defCapacity, so 3 table and 2 local
					// entries give 9, raised to 16.
					int cap = vTable.Count + vTableLocal.Count + 4;
					if (cap < defCapacity)
					{
						cap = defCapacity;
					}

					Dictionary<int, VTEntry> d = new Dictionary<int, VTEntry>(cap);
					foreach (VTEntry e in vTable.Values)
					{
						// Each copy is a new, unsealed entry, so a child can replace or remove
						// inherited functions without changing the parent's entries.
						d.Add(e.Hash, new VTEntry(e.Ref, false));
					}

					for (int i = 0; i < vTableLocal.Count; i++)
					{
						VTEntry e = vTableLocal.AtBaseIndex(i);
						// The indexer is used instead of Add so that local entries replace
						// inherited ones with the same hash, and later frames win over earlier
						// ones.
						d[e.Hash] = new VTEntry(e.Ref, false);
					}
					return d;
				}
			}
		}

		/// <summary>
		/// A snapshot of the VTable at the moment of access
		/// </summary>
		public VTEntry[] Snapshot
		{
			get
			{
				lock (vTable)
				{
					// Local entries come first, and a hash present in both stores appears twice.
					VTEntry[] retVal = new VTEntry[vTable.Count + vTableLocal.Count];
					int i = 0;
					for (int k = 0; k < vTableLocal.Count; k++)
					{
						retVal[i++] = vTableLocal.AtBaseIndex(k);
					}

					foreach (VTEntry e in vTable.Values)
					{
						retVal[i++] = e;
					}

					return retVal;
				}
			}
		}

		/// <summary>
		/// Instantiates a new VTable based on another (parent) VTable.
		/// </summary>
		/// <param name="w">The workspace associated with the VTable</param>
		public VTable(Workspace w)
		{
			fThis = w.Parent;
			LogoObject p = fThis.ParentInstance;
			if ((Function)p != (Function)null)
			{
				// The copy is taken once, so later changes to the parent are not seen here.
				vTable = p.W.VirtualFunctions.ContentCopy;
			}
			else
			{
				vTable = new Dictionary<int, VTEntry>(defCapacity);
			}
		}

		public bool Has(int hash)
		{
			// This and the other read methods take no lock. Local entries are checked first, so
			// they shadow table entries.
			return vTableLocal.HasHash(hash) || vTable.ContainsKey(hash);
		}

		public bool Has(string name)
		{
			// Names are lowercased before hashing, so name lookups ignore case. string.GetHashCode
			// can differ between processes, so these hashes must not be stored.
			return Has(name.ToLower().GetHashCode());
		}

		public Function Get(int hash)
		{
			VTEntry ret = vTableLocal.ByHash(hash);
			if (ret == null)
			{
				try
				{
					return vTable[hash].Ref;
				}
				catch (KeyNotFoundException)
				{
					// A missing hash yields null, not an exception.
					return null;
				}
			}
			else
			{
				return ret.Ref;
			}
		}

		public Function Get(string name)
		{
			return Get(name.ToLower().GetHashCode());
		}

		public VTEntry this[int hash]
		{
			get
			{
				VTEntry ret = vTableLocal.ByHash(hash);
				if (ret == null)
				{
					try
					{
						return vTable[hash];
					}
					catch (KeyNotFoundException)
					{
						return null;
					}
				}
				else
				{
					return ret;
				}
			}
		}

		public VTEntry this[string name]
		{
			get
			{
				return this[name.ToLower().GetHashCode()];
			}
		}
		/// <summary>
		/// Adds a function to the local vtable that will be consumed at the end of a composition.
		/// This is used for captures and shadows, see Logos.Compiled.Tree.VisitFunc
		/// </summary>
		/// <param name="f">The function (generic) to add to the local table.</param>
		/// <returns><code>true</code> if the function was added to the VTable,
		/// <code>false</code> if it was added to the local table</returns>
		public bool UpdateLocal(Function f)
		{
			// Inside a tagged frame the entry stays on the local stack. Outside any frame it goes
			// into the table as opaque, and the result is true even when Update reports false.
			if (vTableLocal.FrameCount > 0)
			{
				vTableLocal.Push(new VTEntry(f, true));
				return false;
			}
			else
			{
				Update(f, false);
				return true;
			}
		}
		/// <summary>
		/// Adds a virtual or opaque function to the VTable. This marks the function as virtual or opaque
		/// for the object unless it has been sealed. 
		/// </summary>
		/// <param name="f">The virtual or opaque function that should be added to the vTable.</param>
		/// <param name="virt">True for a virtual function which can be shadowed, false for an opaque return</param>
		/// <returns><code>true</code> if the function was added to the VTable, <code>false</code> if not
		/// (if it was sealed and virt is <code>false</code>, or if the function is sealed)</returns>
		/// <remarks>UpdateLocal is used for local captures, see Logos.Compiled.Tree.VisitFunction</remarks>
		public bool Update(Function f, bool virt = true)
		{
			// do the entire operation in a lock of the vtable.Dict
			bool lockTaken = false;
			Dictionary<int, VTEntry> dict = null;
			try
			{
				// dict is set to the locked object, so finally releases exactly what was entered,
				// and only if the lock was taken.
				Monitor.Enter(dict = vTable, ref lockTaken);
				VTEntry current;
				if (vTable.TryGetValue(f.Hash, out current))
				{
					// the key is already in the vTable, so replace the current entry
					// if it's allowed

					if (virt && current.Sealed)
					{
						// virtual calls can't change a sealed method. ignore and bail out early.
						return false;
					}

					// change the value
					current.Ref = f;
					// An opaque update replaces even a sealed entry.
					if (virt)
					{
						// if we're doing a virtual update, the value is all we need to change
						return true;
					}
					else
					{
						// an opaque update seals the entry and reports false
						current.Seal();
						return false;
					}
				}
				else
				{
					// if the hash isn't in the dict, just add the value and
					// make it sealed if neccessary
					vTable.Add(f.Hash, new VTEntry(f, !virt));
					return true;
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(dict);
				}
			}
		}

		/// <summary>
		/// Removes a virtual or opaque function from the VTable.
		/// </summary>
		/// <param name="f">The virtual or opaque function that should be removed from the vTable.</param>
		/// <param name="virt">True for a virtual function which can be shadowed, false for an opaque return</param>
		/// <returns><code>true</code> if the function was successfully found and removed, otherwise <code>false</code></returns>
		public bool Remove(Function f, bool virt = true)
		{
			bool lockTaken = false;
			Dictionary<int, VTEntry> dict = null;
			try
			{
				Monitor.Enter(dict = vTable, ref lockTaken);
				VTEntry current;
				if (vTable.TryGetValue(f.Hash, out current))
				{
					// A virtual remove cannot drop a sealed entry. Only the table is searched, so
					// local entries are never removed here.
					if (virt && current.Sealed)
					{
						return false;
					}

					return vTable.Remove(f.Hash);
				}
				else
				{
					return false;
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(dict);
				}
			}
		}
	}
}
