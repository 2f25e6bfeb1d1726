using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Logos.Variables;

namespace Logos
{
  // This class contains the state information of a LOGO session, including
  // the values of all variables and other settings of the Turtle instance
  // it belongs to.
  public sealed partial class Workspace : IDisposable
  {
    // Storage of user-defined global variables.
    // A concurrent dictionary is reader-writer lock free,
    // because some LOGO functions read the variables at runtime,
    // which can happen in multiple threads at once.
    private readonly ConcurrentDictionary<int, Variable> globalVariables = new ConcurrentDictionary<int, Variable>();

    // Storage of user-defined local variables, that need to be cleaned up when
    // the procedure exits.
    private readonly SlimStack<Variable> localVariables = new SlimStack<Variable>(64);

    // Allocate a local variable slot for the specified variable.
    // It is expected that it will be initialized with its value after this is called.
    public void PutLocalVariable( string name, int hash, dynamic val )
    {
      localVariables.Push( new Logos.Variable( name, hash, val ) );
    }

    // Allocate a local variable anyway.
    public Logos.Variable AllocateLocalVariableAnyway( string name )
    {
      var v = new Variable( name );
      localVariables.Push( v );
      return v;
    }

    // Remove a local variable stored at the specified index.
    // Note: This clears at the bottom. Remove elements from top first.
    public void RemoveLocalVariableAt( int index )
    {
      localVariables.RemoveNthFromBase( index );
    }

    // Allocate a local variable, and initially sets it to NIL
    public void AllocateLocalVariable( string name )
    {
      int hash = name.ToLower().GetHashCode();
      if( !HasLocalVariable( hash ) )
      {
        localVariables.Push( new Variable( name, hash ) );
      }
    }

    // Allocate multiple local variables based on a Logo list of names.
    // Used when calling a procedure to set up the argument list, and in input primitives.
    public bool AllocateLocalVariables( LogoList names )
    {
      for( int lp = 0; lp < names.Count; ++lp )
      {
        var name = names[lp];

        string nm = ( name as string );

        // If not a string already, check what it is if a number allow that. KTurtle used numbers
        // as argument variable names, and we want to be able to load & interpret the samples.
        if( nm == null )
        {
          if( name is double )
          {
            nm = ( (double)name ).ToString( Configuration.NumFormat );
          }
          else
          {
            Error = name.ToString() + ": " + ParserMessages.ExpectedString;
            return false;
          }
        }

        int hash = nm.ToLower().GetHashCode();
        if( !HasLocalVariable( hash ) )
        {
          localVariables.Push( new Variable( nm, hash ) );
        }
      }

      return true;
    }

    // Set the specified local variable. If a variable with the specified name or
    // hash doesn't exist yet, it will automatically allocate it.
    public bool SetLocalVariable( Variable v )
    {
      // Must go over all of them, as recursive calls each allocate
      // their own to possibly the same name.
      var lv = localVariables.ByHashLocal( v.Hash );
      if( !ReferenceEquals( lv, null ) )
      {
        lv.Value = v.Value;
        return true;
      }
      else
      {
        // Not found, allocate a new one
        localVariables.Push( v );
        return true;
      }
    }

    // Assign a new value to a local variable.
    // If the variable cannot be found this function assumes that you may be
    // trying to allocate a new local and does so. This mainly exists for
    // the 'foreach' command, which internally allocates a local var anyway,
    // so this is necessary for that to work.
    //
    // It uses the already calculated hash, to avoid the overhead of recalculating it
    // This is mainly for internal use, to avoid recalculating repeatedly.
    public bool SetLocalVariable( string name, int hash, dynamic val )
    {
      var lv = localVariables.ByHashLocal( hash );
      if( !ReferenceEquals( lv, null ) )
      {
        // Set the value
        lv.Value = val;
        return true;
      }
      else
      {
        // Allocate a new one
        localVariables.Push( new Variable( name, hash, val ) );
        return true;
      }
    }

    // Assign a new value to a local variable.
    // This recalculates the hash each time.
    // If the variable cannot be found this function assumes that you may be
    // trying to allocate a new local and does so. This mainly exists for
    // the 'foreach' command, which internally allocates a local var anyway,
    // so this is necessary for that to work.
    public bool SetLocalVariable( string name, dynamic val )
    {
      int hash = name.ToLower().GetHashCode();

      return SetLocalVariable( name, hash, val );
    }

    // Set the value of a local variable by stack index. The index must be absolute,
    // so LocalDepth will need added for relative indexing.
    public object SetLocalVarValByBaseIndex( int index, object val )
    {
      return ( localVariables.AtFrameIndex( index ).Value = val );
    }

    // Get a local variable from the whole stack, but not the current procedure call.
    // This can be used to get variables for quotations.
    public Variable StackButNotLocalVariable( int hash )
    {
      for( int lp = LocalDepth; lp < localVariables.Count; ++lp )
      {
        var lv = localVariables[lp];
        if( lv.Hash == hash )
        {
          return lv;
        }
      }

      return null;
    }

    // Same as the above, but performs a correct hashing of the passed in string.
    public Variable StackButNotLocalVariable( string name )
    {
      return StackButNotLocalVariable( name.ToLower().GetHashCode() );
    }

    // Returns true iff the variable exists.
    // This checks all levels, global -> system vars to find the variable. It's
    // the 'standard' check for existance.
    public bool HasVariable( string name )
    {
      return HasVariable( name.ToLower().GetHashCode() );
    }

    public bool HasVariable( int hash )
    {
      // Check the stack and global storage first, taking precedence
      bool found = HasStackVariable( hash );

      if( !found )
      {
        found = HasGlobalVariable( hash );

        if( !found )
        {
          found = HasSharedVariable( hash );

          if( !found )
          {
            found = HasSystemVariable( hash );
          }
        }
      }

      return found;
    }

    // Returns the specified variable, or null if it does not exist.
    // This checks all levels going from the top of the stack.
    public Variable Variable( int hash )
    {
      var lv = StackVariable( hash );
      if( ReferenceEquals( lv, null ) )
      {
        lv = GlobalVariable( hash );
        if( ReferenceEquals( lv, null ) )
        {
          lv = SharedVariable( hash );
        }
      }

      return lv;
    }

    // Returns the specified variable, or null if it does not exist
    public Variable Variable( string name, int hash, bool test = false )
    {
      Variable var = Variable( hash );
      if( ReferenceEquals( var, null ) && !test )
      {
        Error = string.Format( VariableMessages.VariableNotAccessible, name );
      }

      return var;
    }

    // Returns the specified variable, or null if it does not exist
    public Variable Variable( string name, bool test = false )
    {
      return Variable( name, name.ToLower().GetHashCode(), test );
    }

    // Returns the specified variable's value, or NIL if it's not found, and sets the error message.
    public object GetVarValue( string name, int hash )
    {
      var lv = StackVariable( hash );
      if( ReferenceEquals( lv, null ) )
      {
        lv = GlobalVariable( hash );
        if( ReferenceEquals( lv, null ) )
        {
          lv = SharedVariable( hash );
          if( ReferenceEquals( lv, null ) )
          {
            var val = GetSystemVarValue( hash );
            if( val == null )
            {
              Error = string.Format( VariableMessages.VariableNotFound, name );
            }

            return val;
          }
        }
      }

      return lv.Value;
    }

    // Same as the above, but performs a correct hashing of the passed in string.
    public object GetVarValue( string name )
    {
      int hash = name.ToLower().GetHashCode();

      return GetVarValue( name, hash );
    }

    // Returns the specified variable's value even if it's not in the local stack, or NIL if it's not found, and sets the error message.
    public object GetNotLocalVarValue( string name )
    {
      int hash = name.ToLower().GetHashCode();

      var v = StackButNotLocalVariable( hash );

      if( ReferenceEquals( v, null ) )
      {
        v = GlobalVariable( hash );
        if( ReferenceEquals( v, null ) )
        {
          v = SharedVariable( hash );
        }
      }

      if( ReferenceEquals( v, null ) )
      {
        var val = GetSystemVarValue( hash );
        if( val == null )
        {
          Error = string.Format( VariableMessages.VariableNotFound, name );
        }

        return val;
      }
      else
      {
        return v.Value;
      }
    }

    // Assigns the specified variable the specified value, and returns value
    // or NIL if it's not found, and sets the error message. Use this function
    // for initial assignment in embedding code.
    public bool SetVariable( Variable v )
    {
      int hash = v.Hash;
      var lv = Variable( v.Name, hash, test: true );
      if( !ReferenceEquals( lv, null ) )
      {
        lv.Value = v.Value;
        return true;
      }
      else if( HasSystemVariable( hash ) )
      {
        Error = string.Format( VariableMessages.SystemVarAssignment, v.Name );
        return false;
      }
      else
      {
        SetGlobalVariable( v );
        return true;
      }
    }

    // Assigns the specified variable the specified value, and returns value
    // or NIL if it's not found, and sets the error message. Use this function
    // for initial assignment in embedding code.
    public bool SetVariable( string name, int hash, dynamic val )
    {
      var v = Variable( hash );
      if( !ReferenceEquals( v, null ) )
      {
        v.Value = val;
        return true;
      }
      else if( HasSystemVariable( hash ) )
      {
        Error = string.Format( VariableMessages.SystemVarAssignment, name );
        return false;
      }
      else
      {
        SetGlobalVariable( name, hash, val );
        return true;
      }
    }

    // Assigns the specified variable the specified value, and returns value
    // or NIL if it's not found, and sets the error message. Use this function
    // for initial assignment in embedding code.
    //
    // This recalculates the hash. If you have a precomputed hash value, use the function above
    // this one for optimised performance.
    public bool SetVariable( string name, dynamic val )
    {
      int hash = name.ToLower().GetHashCode();

      return SetVariable( name, hash, val );
    }

    // The last exception generated by an operation that changed functionality due to returning a value.
    public LogoRunException Exception { get; set; }

    private string err_msg = String.Empty;

    // The last error message that has occurred.
    public string Error
    {
      get { return err_msg; }
      set { err_msg = value ?? String.Empty; }
    }

    public object GetOutput()
    {
      var result = fnOutput;
      fnOutput = null;
      return result;
    }

    public void SetOutput( object value )
    {
      fnOutput = value;
    }

    // Thread synchronisation.
    private readonly object workspaceLock = new object();
    private readonly List<string> raisedSignalNames = new List<string>();

    // Holds a list of RepCounters - where the name of the repcounter is the position in the list
    private readonly Stack<RepCounterState> repCounters = new Stack<RepCounterState>();

    //
    // **** Turtle **** See also, Workspace.Turtle.cs ****
    //

    // Turtle State 

    private bool turtleVisible = true;

    private LogoColor turtleImgColor = LogoColor.Black;

    private bool turtlePenDown = true;

    private double turtlePenSize = 1.0;

    private LogoColor turtlePenColor = LogoColor.Black;

    // For our initial model we only support moving in 2D in a plane
    // parallel to the x-y axis.

    // This value is the vector to MOVE in when MOVE / MOVETO commands requested.
    // Initial direction is +Y (UP).
    private WVector3 turtleMoveDir = new WVector3( 0, 1, 0 );

    // Position the turtle in workspace space.
    private WVector3 turtlePos = new WVector3( 0, 0, 0 );

    // Direction the turtle is facing.
    private WVector3 turtleDir = new WVector3( 0, 1, 0 );

    // Radius of the turtle shape in workspace.
    private double turtleRadius = 10;

    //
    // **** End of Turtle ****
    //

    public Turtle Parent { get; private set; }

    public VTable VirtualFunctions { get { return virtualFunctions; } }

    // Stores the next instance number that will be allocated.
    public static int NextInstance { get { return instanceCounter; } }

    // This returns an allocated ordinal number for this instance, fixed at creation.
    // It is used for the workspace Hashcode.
    public int Hash { get; private set; }

    // Returns unique hashcodes for each instantiated Workspace
    public override int GetHashCode()
    {
      return Hash;
    }

    // Workspace Lifetime

    // The TextTarget is the output destination for screen printing. Usually,
    // this would the output window, but may also be e.g. the command line.
    public ITurtleTxtOut TextTarget { get; private set; }

    // The ErrTarget is the processed-error output destination
    public ITurtleTxtOut ErrTarget { get; private set; }

    // The GrfxTarget is the output driver for line and turtle drawing commands.
    public ITurtleGrfxInOut GrfxTarget { get; private set; }

    // Returns true iff the currently running Controller thread has requested cancellation.
    public bool IsCancellationRequested()
    {
      return ct.IsCancellationRequested;
    }

    public Workspace( Turtle t, ITurtleTxtOut txtOut = null, ITurtleGrfxInOut grfxOut = null, ITurtleTxtOut errOut = null )
    {
      Hash = instanceCounter++; // This is used to provide default hashcode
      IsDisposed = false;

      this.Parent = t;
      this.ct = t.Ctrl.CToken;

      // The bottom of the localvariables stack is a frame boundary, inside which local variables
      // for primitives and top level code are allocated.
      localVariables.TagFrame();

      // Construct the initial workspace state for the turtle
      var pp = ( t.ParentInstance as Turtle );
      if( pp != null )
      {
        var w = pp.W;
        this.turtleVisible = w.TurtleVisible;
        this.TurtleImgName = w.TurtleImgName;
        this.turtleImgColor = w.TurtleImgColor;
        this.turtlePenDown = w.TurtlePenDown;
        this.turtlePenSize = w.TurtlePenSize;
        this.turtlePenColor = w.TurtlePenColor;
        this.TurtleColors = new Palette( w.TurtleColors );
        this.turtleMoveDir.X = w.turtleMoveDir.X;
        this.turtleMoveDir.Y = w.turtleMoveDir.Y;
        this.turtleMoveDir.Z = w.turtleMoveDir.Z;
        this.turtlePos.X = w.turtlePos.X;
        this.turtlePos.Y = w.turtlePos.Y;
        this.turtlePos.Z = w.turtlePos.Z;
        this.turtleDir.X = w.turtleDir.X;
        this.turtleDir.Y = w.turtleDir.Y;
        this.turtleDir.Z = w.turtleDir.Z;
        this.turtleHeading2DDeg = w.turtleHeading2DDeg;
        this.turtleHeading2DRad = w.turtleHeading2DRad;
        this.turtleRadius = w.turtleRadius;
      }
      else
      {
        this.TurtleColors = new Palette();
        this.TurtleImgName = "default";
      }

      // Setup output destinations
      if( txtOut != null )
      {
        TextTarget = txtOut;
      }
      else
      {
        // If the user supplies a text context use it, else use a default sink
        // that prints to the console.
        TextTarget = defTextOutput;
      }
      TextOutput += TextTarget.WriteLine; // Use the output object as the default output destination

      // Output formatted runtime error messages to the specified destination.
      if( errOut == null )
      {
        errOut = TextTarget;
      }
      ErrTarget = errOut;
      ErrOutput += ErrTarget.WriteLine;

      // Attach to the graphics target
      if( grfxOut != null )
      {
        GrfxTarget = grfxOut;
        GrfxTarget.Watch( this ); // Connect the turtle to the renderer

        // Make sure the wall bounding box is set at least once before anyone draws anything, so 
        // that we don't allocate the default wall size.
        if( !wallsInitialized )
        {
          var b = GrfxTarget.LogosBounds;
          SetWalls( null, new BoundsChangedEventArgs( (float)b.Left, (float)b.Top, (float)b.Width, (float)b.Height ) );
          wallsInitialized = true;
        }
      }

      // Create the default rep counter
      repCounters.Push( new RepCounterState( -1 ) );

      // Setup the function call management dictionary
      virtualFunctions = new VTable( this );
    }

    // Explicit locking help for using Workspace instances in embedded code.
    public bool TryLock( int timeout = 50 ) // milliseconds
    {
      bool acquired = false;
      Monitor.TryEnter( workspaceLock, timeout, ref acquired );
      return acquired;
    }

    public bool Lock() // false: cancelled before the lock was taken
    {
      do
      {
        if( TryLock( 200 ) )
        {
          return true;
        }

      } while( !ct.IsCancellationRequested );
      return false;
    }

    public void Unlock()
    {
      Monitor.Exit( workspaceLock );
    }

    public bool TryLockVTable( int timeout = 50 ) // milliseconds
    {
      return virtualFunctions.TryLock( timeout );
    }

    public void UnlockVTable()
    {
      virtualFunctions.Unlock();
    }

    public VTEntry[] VTableSnapshot
    {
      get { return virtualFunctions.Snapshot; }
    }

    // Remove a raised signal so we can start listening for it again
    public bool ResetSignal( string name )
    {
      var lockTaken = false;
      try
      {
        Monitor.Enter( raisedSignalNames, ref lockTaken );
        return raisedSignalNames.Remove( name );
      }
      finally
      {
        if( lockTaken ) Monitor.Exit( raisedSignalNames );
      }
    }
  } // end of class Workspace
} // end of namespace Logos
