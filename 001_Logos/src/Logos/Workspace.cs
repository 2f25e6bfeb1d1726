/*
 * Sets up the shared state of the workspace class that every instance and all its emitted or
 * reflective callers rely on. The static constructor first caches MethodInfo handles for many
 * workspace members. It then builds three system dictionaries, sys_inf, pool_inf and pool_cfg, and
 * registers each as a system variable. Next it subscribes to configuration, pool-config and
 * turtle-collection events, and finally sets the initial walls. Later configuration changes flow
 * through MainConfigurationChanged, which mirrors them into pool_cfg and forwards graphics changes
 * to OnGuiWorldChange, merging X/Y pairs into one call. Reset clears part of this static state
 * between runs.
 */
using System;
using S = System;
using SCG = System.Collections.Generic;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Linq;
using System.Threading;
using M = System.Math;
using RT = System.Runtime.InteropServices;
using IO = System.IO;
using System.Collections.Concurrent;

namespace Logos
{
#pragma warning disable 67

    //===========================================================================
    // Workspace
    //===========================================================================
    public sealed partial class Workspace : IDisposable
    {
        /// <summary>
        /// Reflection handles resolved once in the static constructor, so callers never repeat the
        /// lookup; each suffix matches the parameter type list passed to GetMethod there (for
        /// example _str_int_bool is string, int, bool).
        /// </summary>
        public static readonly MethodInfo m_getError;
        public static readonly MethodInfo m_setError;
        public static readonly MethodInfo m_HasVariable_int;
        public static readonly MethodInfo m_HasVariable_str;
        public static readonly MethodInfo m_Variable_str_int_bool;
        public static readonly MethodInfo m_Variable_str_bool;
        public static readonly MethodInfo m_GlobalVariable_int;
        public static readonly MethodInfo m_GlobalVariable_str;
        public static readonly MethodInfo m_GetVarValue_str_int;
        public static readonly MethodInfo m_GetVarValue_str;
        public static readonly MethodInfo m_GetLocalVarValByBaseIndex_int;
        public static readonly MethodInfo m_SetLocalVariable_str_int_o;
        public static readonly MethodInfo m_SetLocalVariable_str_o;
        public static readonly MethodInfo m_SetLocalVarValByBaseIndex_int_o;
        public static readonly MethodInfo m_SetVariable_str_int_o;
        public static readonly MethodInfo m_SetVariable_str_o;
        public static readonly MethodInfo m_PutLocalVariable_var;
        public static readonly MethodInfo m_PutLocalVariable_str_int_o;
        public static readonly MethodInfo m_StackTotalDepth;
        
        const int defStackSize = 64;



        /// <summary>
        /// Both dictionaries are created in the static constructor: poolInfo in Locked mode and
        /// poolConfig in Monitored mode. Only poolConfig has its ValueChanging and ValueChanged
        /// events subscribed.
        /// </summary>
        static readonly LogoSysDictionary poolInfo;
        static readonly LogoSysDictionary poolConfig;

        /// <summary>
        /// Keyed by each Variable's GetHashCode(), so a second variable with the same hash silently
        /// replaces the first through the indexer. The static constructor adds three entries:
        /// sys_inf, pool_inf and pool_cfg. The concurrency level scales with the processor count,
        /// and the initial capacity is 32.
        /// </summary>
        static readonly ConcurrentDictionary<int, Variable> systemVariables = new ConcurrentDictionary<int, Variable>(4 * Environment.ProcessorCount, 32);
        /// <summary>
        /// Emptied by Reset. Unlike systemVariables, its contents do not survive a reset.
        /// </summary>
        static readonly ConcurrentDictionary<int, Variable> sharedVariables = new ConcurrentDictionary<int, Variable>();
        bool destroyRequested = false;
        public bool DestroyRequested { get { return destroyRequested; } }
        object fnOutput = null;
        VTable virtualFunctions = null;

        public static readonly MethodInfo m_EnterLocalFrame_int;
        public static readonly MethodInfo m_EnterLocalFrame;
        public static readonly MethodInfo m_LeaveLocalFrame;
        public static readonly MethodInfo m_TagLocalFrame_int;
        public static readonly MethodInfo m_MergeLocalFrame;

        public static readonly MethodInfo m_GetOutput;
        public static readonly MethodInfo m_SetOutput;
        public static readonly MethodInfo m_PendingOutput;

        public static readonly MethodInfo m_OnSignal_str_o_int;
        public static readonly MethodInfo m_OnBlockingSignal_str_o_int;
        public static readonly MethodInfo m_WaitForSignal_tc_str_int;
        public static readonly MethodInfo m_WaitForSignal_coll_str_int;
        public static readonly MethodInfo m_WaitForSignal_o_str_int;
        public static readonly MethodInfo m_WaitForSignal_str_int;

        public static readonly MethodInfo m_GetPoint_d_d;

        public static readonly MethodInfo m_RenderForeground;

        public static readonly MethodInfo m_OutputRequest;
        public static readonly MethodInfo m_Cancelled;

        readonly CancellationToken ct;

        /// <summary>
        /// Set back to zero by Reset.
        /// </summary>
        static volatile int instanceCounter = 0;


        static readonly List<TurtleControl> signaledTurtles = new List<TurtleControl>();
        static SignalEventHandler signalHandler;

        static readonly TurtleConsoleOut defTextOutput = new TurtleConsoleOut();
        TextOutputEventHandler textOutputPrimary;
        TextOutputEventHandler textOutputSecondary;
        static GrfxOutputEventHandler grfxOutputShared;
        GrfxOutputEventHandler grfxOutputLocal;
        static readonly object worldChanging = new object();
        static WallMode turtleMoveMode = WallMode.Wrap;
        static WallModeChagedEventHandler wallModeChanged;
        static BoundsChangedEventHandler boundsChanged;
        /// <summary>
        /// Seven wall slots. wallsInitialized is cleared by Reset, and SetWalls is first run from
        /// the static constructor.
        /// </summary>
        static readonly Wall[] walls = new Wall[7];
        static volatile bool wallsInitialized = false;
        WallCollisionEventHandler wallCollision;
        TurtleInteractionEventHandler turtleInteraction;
        TurtleCollisionEventHandler turtleCollision;

        
        int moveCallCounter = 0;
        static readonly int maxMoveCallDepth = 256;
        /// <summary>
        /// Not readonly because Reset swaps in a fresh lock object. Code still holding the old
        /// object is no longer synchronised with code that takes the new one.
        /// </summary>
        static object globalMoveSync = new object();

        /// <summary>
        /// Multiply degrees by scaleToRad to get radians, and radians by scaleToDeg to get degrees.
        /// For example, 90 × π/180 = π/2 ≈ 1.5708.
        /// </summary>
        static readonly double scaleToRad = M.PI / 180;
        static readonly double scaleToDeg = 180 / M.PI;

        double turtleHeading2DDeg = 0;
        double turtleHeading2DRad = 0;

        static LogoImage turtleBkgImage = null;
        static LogoColor turtleBkgColor = Configuration.DefaultBkgColor;

        double lastSyncTimeMs;

        /// <summary>
        /// Rebuilt on every read from the executing assembly's file version. The minor part is
        /// shifted below the decimal point one digit at a time.
        /// </summary>
        public static double Version
        {
            get
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                System.Diagnostics.FileVersionInfo fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(asm.Location);
                double major = fileVersion.FileMajorPart;
                double minor = fileVersion.FileMinorPart;
                int digits = 0;
                // Minor 15 becomes 1.5 and then 0.15 with digits 2, giving major 2 → 2.15. Minor
                // 10 ends as 0.1, giving 2.1, the same result as minor 1. Minor 0 skips the loop
                // and the value is just the major part.
                while (minor >= 1.0)
                {
                    minor *= 0.1;
                    digits++;
                }
                // Rounding to the counted digits removes the binary error left by the repeated
                // multiplications by 0.1.
                return M.Round(major + minor, digits);
            }
        }

        /// <summary>
        /// Runs once before first use of the type. Any exception here leaves the whole type
        /// unusable with a TypeInitializationException. The order matters: the dictionaries must
        /// exist before the events that write to them are bound, and SetWalls runs last.
        /// </summary>
        static Workspace()
        {
            // GetGetMethod() and GetSetMethod() without arguments return only public accessors, so
            // a non-public accessor leaves the field null.
            m_getError = typeof(Workspace).GetProperty("Error").GetGetMethod();
            m_setError = typeof(Workspace).GetProperty("Error").GetSetMethod();
            m_HasVariable_int = typeof(Workspace).GetMethod("HasVariable", new Type[] { typeof(int) });
            m_HasVariable_str = typeof(Workspace).GetMethod("HasVariable", new Type[] { typeof(string) });
            m_Variable_str_int_bool = typeof(Workspace).GetMethod("Variable", new Type[] { typeof(string), typeof(int), typeof(bool) });
            m_Variable_str_bool = typeof(Workspace).GetMethod("Variable", new Type[] { typeof(string), typeof(bool) });
            m_GlobalVariable_int = typeof(Workspace).GetMethod("GlobalVariable", new Type[] { typeof(int) });
            m_GlobalVariable_str = typeof(Workspace).GetMethod("GlobalVariable", new Type[] { typeof(string) });
            m_GetVarValue_str_int = typeof(Workspace).GetMethod("GetVarValue", new Type[] { typeof(string), typeof(int) });
            m_GetVarValue_str = typeof(Workspace).GetMethod("GetVarValue", new Type[] { typeof(string) });
            m_GetLocalVarValByBaseIndex_int = typeof(Workspace).GetMethod("GetLocalVarValByBaseIndex", new Type[] { typeof(int) });
            m_SetLocalVariable_str_int_o = typeof(Workspace).GetMethod("SetLocalVariable", new Type[] { typeof(string), typeof(int), typeof(object) });
            m_SetLocalVariable_str_o = typeof(Workspace).GetMethod("SetLocalVariable", new Type[] { typeof(string), typeof(object) });
            m_SetLocalVarValByBaseIndex_int_o = typeof(Workspace).GetMethod("SetLocalVarValByBaseIndex", new Type[] { typeof(int), typeof(object) });
            m_SetVariable_str_int_o = typeof(Workspace).GetMethod("SetVariable", new Type[] { typeof(string), typeof(int), typeof(object) });
            m_SetVariable_str_o = typeof(Workspace).GetMethod("SetVariable", new Type[] { typeof(string), typeof(object) });
            m_PutLocalVariable_var = typeof(Workspace).GetMethod("PutLocalVariable", new Type[] { typeof(Variable) });
            m_PutLocalVariable_str_int_o = typeof(Workspace).GetMethod("PutLocalVariable", new Type[] { typeof(string), typeof(int), typeof(object) });

            m_StackTotalDepth = typeof(Workspace).GetProperty("StackTotalDepth").GetGetMethod();
            m_EnterLocalFrame_int = typeof(Workspace).GetMethod("EnterLocalFrame", new Type[] { typeof(int) });
            m_EnterLocalFrame = typeof(Workspace).GetMethod("EnterLocalFrame", Type.EmptyTypes);
            // A name-only GetMethod throws AmbiguousMatchException if the name is overloaded. This
            // form is used here and for MergeLocalFrame, GetOutput, RenderForeground and
            // OutputRequest.
            m_LeaveLocalFrame = typeof(Workspace).GetMethod("LeaveLocalFrame");
            m_TagLocalFrame_int = typeof(Workspace).GetMethod("TagLocalFrame", new Type[] { typeof(int) });
            m_MergeLocalFrame = typeof(Workspace).GetMethod("MergeLocalFrame");

            m_GetOutput = typeof(Workspace).GetMethod("GetOutput");
            m_SetOutput = typeof(Workspace).GetMethod("SetOutput", new Type[] { typeof(object) });
            m_PendingOutput = typeof(Workspace).GetProperty("PendingOutput").GetGetMethod();

            m_OnSignal_str_o_int = typeof(Workspace).GetMethod("OnSignal", new Type[] { typeof(string), typeof(object), typeof(int) });
            m_OnBlockingSignal_str_o_int = typeof(Workspace).GetMethod("OnBlockingSignal", new Type[] { typeof(string), typeof(object), typeof(int) });
            m_WaitForSignal_tc_str_int = typeof(Workspace).GetMethod("WaitForSignal", new Type[] { typeof(TurtleControl), typeof(string), typeof(int) });
            m_WaitForSignal_coll_str_int = typeof(Workspace).GetMethod("WaitForSignal", new Type[] { typeof(ILogoRCollection), typeof(string), typeof(int) });
            m_WaitForSignal_o_str_int = typeof(Workspace).GetMethod("WaitForSignal", new Type[] { typeof(object), typeof(string), typeof(int) });
            m_WaitForSignal_str_int = typeof(Workspace).GetMethod("WaitForSignal", new Type[] { typeof(string), typeof(int) });

            m_GetPoint_d_d = typeof(Workspace).GetMethod("GetPoint", new Type[] { typeof(double), typeof(double) });

            m_RenderForeground = typeof(Workspace).GetMethod("RenderForeground");

            m_OutputRequest = typeof(Workspace).GetMethod("OutputRequest");
            // Bound to the method named IsCancellationRequested, not to a member called Cancelled.
            m_Cancelled = typeof(Workspace).GetMethod("IsCancellationRequested");

            
            //
            //Pool info :
            //
            poolInfo = new LogoSysDictionary(16, LogoSysDictionary.Mode.Locked);
            // Creates poolConfig here, after poolInfo, so that both exist before any of the event
            // handlers below can fire.
            poolConfig = new LogoSysDictionary(16, LogoSysDictionary.Mode.Monitored);

            // sysInfo is held only through the sys_inf system variable. Numeric entries are stored
            // as boxed doubles, consistent with the other dictionaries. The GUI and screen fields
            // start at "undef" and 0.
            LogoSysDictionary sysInfo = new LogoSysDictionary(16, LogoSysDictionary.Mode.Locked);
            sysInfo.InternalSet("pool_ver", (object)Version);
            sysInfo.InternalSet("sys_name", Environment.OSVersion.Platform.ToString().ToLower());
            sysInfo.InternalSet("cpu_count", (object)(double)Environment.ProcessorCount);
            sysInfo.InternalSet("gui_name", "undef");
            sysInfo.InternalSet("gui_ver", (object)0.0);
            sysInfo.InternalSet("screen_width", (object)0.0);
            sysInfo.InternalSet("screen_height", (object)0.0);
            sysInfo.InternalSet("dip_x", (object)0.0);  //dip = device independent pixel 
            sysInfo.InternalSet("dip_y", (object)0.0);

            // Registered under the Variable's own hash code, the same keying scheme used for
            // pool_inf and pool_cfg.
            Variable sv = new Variable("sys_inf", sysInfo);
            systemVariables[sv.GetHashCode()] = sv;

            // The enum name is lower-cased, so the initial Wrap mode is stored as "wrap".
            poolInfo.InternalSet("wall_mode", turtleMoveMode.ToString().ToLower());
            poolInfo.InternalSet("turtles_count", (object)0.0);
            poolInfo.InternalSet("current_fps", (object)0.0);
            poolInfo.InternalSet("wall_left", (object)0.0);
            poolInfo.InternalSet("wall_right", (object)0.0);
            poolInfo.InternalSet("wall_top", (object)0.0);
            poolInfo.InternalSet("wall_bottom", (object)0.0);
            poolInfo.InternalSet("image_width", (object)0.0);
            poolInfo.InternalSet("image_height", (object)0.0);

            sv = new Variable("pool_inf", poolInfo);
            systemVariables[sv.GetHashCode()] = sv;


            //
            //Pool config :
            //
            poolConfig.InternalSet("origin", (object)(double)Configuration.DefOriginValue);
            poolConfig.InternalSet("expr_break", (object)Configuration.DetectExprBreak);
            poolConfig.InternalSet("allow_nan", (object)Configuration.AllowInfNaN);
            // Registers TargetFps with value 40 and the further arguments 5 and 100 only when it
            // is absent, so an existing setting is kept.
            if (!Configuration.HasValue("TargetFps"))
            {
                Configuration.SetCustomValue(null, "TargetFps", true, 40, 5, 100);
            }
            // The value is unboxed as int before widening to double. A direct (double) cast on a
            // boxed int would throw InvalidCastException.
            poolConfig.InternalSet("max_fps", (object)(double)(int)Configuration.GetValue("TargetFps"));
            poolConfig.InternalSet("scale_x", (object)1.0);
            poolConfig.InternalSet("scale_y", (object)1.0);
            poolConfig.InternalSet("center_x", (object)0.0);
            poolConfig.InternalSet("center_y", (object)0.0);
            poolConfig.InternalSet("refresh", (object)true);
            poolConfig.InternalSet("antialiasing", (object)true);
            // Defaults CurrentDir to the process working directory as it is at type
            // initialisation, unless it is already configured.
            if (!Configuration.HasValue("CurrentDir"))
            {
                Configuration.SetCustomValue(null, "CurrentDir", false, (string)System.Environment.CurrentDirectory, null, null);
            }
            poolConfig.InternalSet("current_dir", Configuration.GetValue("CurrentDir"));

            sv = new Variable("pool_cfg", poolConfig);
            systemVariables[sv.GetHashCode()] = sv;

            //
            //Global events binding:
            //
            Configuration.ValueChanged += new ValueChangeEventHandler(MainConfigurationChanged);
            // PoolConfigChanging and PoolConfigChanged react to writes made into pool_cfg itself,
            // while MainConfigurationChanged handles the opposite direction.
            poolConfig.ValueChanging += new SingleValueChangeEventHandler(PoolConfigChanging);
            poolConfig.ValueChanged += new SingleValueChangeEventHandler(PoolConfigChanged);
            // Keeps pool_inf's turtles_count in step with the turtle collection.
            TurtleControl.TurtleCollectionChanged += new TurtleAddRemoveEventHandler(TurtleCollectionChanged);

            // Initial world bounds: four numbers, -100, -100, 200 and 200, passed with a null
            // sender.
            SetWalls(null, new BoundsChangedEventArgs(-100, -100, 200, 200));
        }
        /// <summary>
        /// Rooted paths come back unchanged. A relative name is joined by plain concatenation with
        /// one separator, to CurrentDir if configured or else to the process directory. For
        /// example, CurrentDir "/data" and "a.lgo" give "/data/a.lgo". A CurrentDir that already
        /// ends in a separator gives a doubled separator.
        /// </summary>
        public static string AddCurrentDir(string filename)
        {
            if (!IO.Path.IsPathRooted(filename))
            {
                if (Configuration.HasValue("CurrentDir"))
                {
                    return ((string)Configuration.GetValue("CurrentDir")) + IO.Path.DirectorySeparatorChar + filename;
                }
                else
                {
                    return Environment.CurrentDirectory + IO.Path.DirectorySeparatorChar + filename;
                }
            }
            else
            {
                return filename;
            }
        }
        /// <summary>
        /// Resets only part of the static state: walls, the move lock, the wall mode, the shared
        /// variables and the instance counter. systemVariables and the pool dictionaries keep their
        /// contents.
        /// </summary>
        public static void Reset()
        {
            wallsInitialized = false;
            globalMoveSync = new object();
            // Assigned through the property rather than the field, so any logic in its setter runs
            // as well.
            TurtleMoveMode = WallMode.Wrap;
            sharedVariables.Clear();
            instanceCounter = 0;
        }


        /// <summary>
        /// Because val is dynamic, the InternalSet overload is chosen at run time from the value's
        /// actual type.
        /// </summary>
        public static void SetPoolInfoValue(string name, dynamic val)
        {
            poolInfo.InternalSet(name, val);
        }



        /// <summary>
        /// Stores the count as a double to match the other numeric pool_inf entries.
        /// </summary>
        private static void TurtleCollectionChanged(object sender, TurtleAddRemoveEventArgs e)
        {
            poolInfo.InternalSet("turtles_count", (object)(double)e.TurtleCount);
        }


        /// <summary>
        /// Mirrors changed configuration entries into poolConfig and forwards graphics changes to
        /// OnGuiWorldChange. Entries whose Setter is a LogoSysDictionary are skipped, so changes
        /// made from the dictionary side are not written back into it.
        /// </summary>
        public static void MainConfigurationChanged(object sender, SCG.List<SetterValue> list)
        {
            // Works on a copy because paired X/Y entries are removed during processing; the
            // caller's list is left intact.
            List<SetterValue> localList = new List<SetterValue>(list);
            while (localList.Count > 0)
            {
                // Entries are taken in arrival order. Removing at index 0 shifts the rest, costing
                // time linear in the remaining count for each entry.
                SetterValue sv = localList.First(); localList.RemoveAt(0);
                if (!(sv.Setter is LogoSysDictionary))
                {
                    // scaleFlag marks that a matching partner was found. It is reused for the
                    // centre pairs as well as the scale pairs.
                    bool scaleFlag = false;
                    double x = 0, y = 0;
                    bool bval;
                    switch (sv.E.Name)
                    {
                        case "DefOriginValue":
                            // Unboxed as int first, then widened, for the same reason as max_fps
                            // in the static constructor.
                            poolConfig.InternalSet("origin", (object)(double)(int)sv.E.Value);
                            break;
                        case "DetectExprBreak":
                            poolConfig.InternalSet("expr_break", (object)(bool)sv.E.Value);
                            break;
                        case "AllowInfNaN":   
                            poolConfig.InternalSet("allow_nan", (object)(bool)sv.E.Value);
                            break;
                        case "TargetFps":
                            poolConfig.InternalSet("max_fps", (object)(double)(int)sv.E.Value);
                            break;
                        case "CurrentDir":
                            poolConfig.InternalSet("current_dir", (string)sv.E.Value);
                            break;
                        // Refresh and antialiasing are both stored in poolConfig and pushed to the
                        // GUI with the original setter.
                        case "GrfxRefresh":
                            bval = (bool)sv.E.Value;
                            poolConfig.InternalSet("refresh", (object)bval);
                            OnGuiWorldChange(sv.Setter, bval, WorldParameter.Refresh);
                            break;
                        case "AntiAliasing":
                            bval = (bool)sv.E.Value;
                            poolConfig.InternalSet("antialiasing", (object)bval);
                            OnGuiWorldChange(sv.Setter, bval, WorldParameter.Antialiasing);
                            break;

                        // Looks ahead for the first later GrfxScaleY and merges the two into one
                        // ScaleXY call. For example, [ScaleX 2, CenterX 5, ScaleY 3] yields
                        // ScaleXY(2,3), then CenterX(5). With no partner, only ScaleX is sent.
                        case "GrfxScaleX":
                            x = (double)sv.E.Value;
                            foreach (SetterValue sv1 in localList)
                            {
                                if (sv1.E.Name == "GrfxScaleY")
                                {
                                    y = (double)sv1.E.Value;
                                    // The immediate break matters: continuing the foreach after
                                    // Remove would throw InvalidOperationException for a modified
                                    // collection.
                                    localList.Remove(sv1);
                                    scaleFlag = true;
                                    break;
                                }
                            }
                            if (scaleFlag)
                            {
                                OnGuiWorldChange(sv.Setter, x, y, WorldParameter.ScaleXY);
                            }
                            else
                            {
                                OnGuiWorldChange(sv.Setter, x, WorldParameter.ScaleX);
                            }
                            break;
                        // Mirror of the ScaleX case. When a ScaleX follows, the merged call still
                        // passes x before y.
                        case "GrfxScaleY":
                            y = (double)sv.E.Value;
                            foreach (SetterValue sv1 in localList)
                            {
                                if (sv1.E.Name == "GrfxScaleX")
                                {
                                    x = (double)sv1.E.Value;
                                    localList.Remove(sv1);
                                    scaleFlag = true;
                                    break;
                                }
                            }
                            if (scaleFlag)
                            {
                                OnGuiWorldChange(sv.Setter, x, y, WorldParameter.ScaleXY);
                            }
                            else
                            {
                                OnGuiWorldChange(sv.Setter, y, WorldParameter.ScaleY);
                            }
                            break;
                        // The same look-ahead pairing as for scale, applied to GrfxCenterX and
                        // GrfxCenterY, producing one CenterXY call.
                        case "GrfxCenterX":
                            x = (double)sv.E.Value;
                            foreach (SetterValue sv1 in localList)
                            {
                                if (sv1.E.Name == "GrfxCenterY")
                                {
                                    y = (double)sv1.E.Value;
                                    localList.Remove(sv1);
                                    scaleFlag = true;
                                    break;
                                }
                            }
                            if (scaleFlag)
                            {
                                OnGuiWorldChange(sv.Setter, x, y, WorldParameter.CenterXY);
                            }
                            else
                            {
                                OnGuiWorldChange(sv.Setter, x, WorldParameter.CenterX);
                            }
                            break;
                        // Mirror of the CenterX case, pairing with a later GrfxCenterX if present.
                        case "GrfxCenterY":
                            y = (double)sv.E.Value;
                            foreach (SetterValue sv1 in localList)
                            {
                                if (sv1.E.Name == "GrfxCenterX")
                                {
                                    x = (double)sv1.E.Value;
                                    localList.Remove(sv1);
                                    scaleFlag = true;
                                    break;
                                }
                            }
                            if (scaleFlag)
                            {
                                OnGuiWorldChange(sv.Setter, x, y, WorldParameter.CenterXY);
                            }
                            else
                            {
                                OnGuiWorldChange(sv.Setter, y, WorldParameter.CenterY);
                            }
                            break;
                        // Configuration names not listed above are consumed and ignored.
                        default:
                            break;
                    }

                }
            }
        }
    }
}
