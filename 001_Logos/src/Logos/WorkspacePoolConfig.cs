/*
 * Handles a pool setting change by mapping its short name to a Configuration key, writing the new
 * value and comparing the value handed back with the one requested. Integer-backed settings are
 * truncated to Int32 before storing, so a fractional request fails that comparison. A mismatch
 * raises ValueLimitedException carrying the value actually kept, so the caller can report the
 * limit. Unknown names, and settings whose key does not exist, store nothing and raise nothing.
 */
using System;
using System.IO;
using Number = System.Double;

namespace Logos
{
    public sealed partial class Workspace
    {
#region SetValue
        /// <summary>
        /// Reports failure by throwing rather than by a return value, so a caller must be ready to
        /// catch ValueLimitedException.
        /// </summary>
        public static void PoolConfigChanging(Object sender, ValueChangeEventArgs e)
        {
            // Declared dynamic so the same two locals can hold Int32, Boolean, Number or String
            // across cases, with the equality checks bound at run time.
            dynamic num, result;
            // Starts true so that cases which store nothing never reach the throw.
            Boolean success = true;
            switch (e.Name)
            {
                case "origin": 
                    // Example: a request of 2.7 becomes 2, SetValue returns 2, which reads back as
                    // 2.0, and since 2.7 differs from 2.0 the exception reports 2.
                    num = (Int32)((Number)e.Value);
                    result = (Number)(Int32)Configuration.SetValue(sender, "DefOriginValue", num);
                    // Fails whenever SetValue returns something other than the request, for
                    // instance if it adjusts the value.
                    success = (Number)e.Value == result;
                    break;
                case "expr_break":
                    num = (Boolean)e.Value;
                    result = (Boolean)Configuration.SetValue(sender, "DetectExprBreak", num);
                    success = (Boolean)e.Value == result;
                    break;
                case "allow_nan":
                    num = (Boolean)e.Value;
                    result = (Boolean)Configuration.SetValue(sender, "AllowInfNaN", num);
                    success = (Boolean)e.Value == result;
                    break;
                case "max_fps":
                    // TargetFps is written only when the key already exists; otherwise the request
                    // is ignored without error.
                    if (Configuration.HasValue("TargetFps"))
                    {
                        num = (Int32)((Number)e.Value);
                        result = (Number)(Int32)Configuration.SetValue(sender, "TargetFps", num);
                        success = (Number)e.Value == result;
                    }
                    else
                        result = null;
                    break;
                case "refresh":
                    num = (Boolean)e.Value;
                    result = (Boolean)Configuration.SetValue(sender, "GrfxRefresh", num);
                    success = (Boolean)e.Value == result;
                    break;
                case "antialiasing":
                    num = (Boolean)e.Value;
                    result = (Boolean)Configuration.SetValue(sender, "AntiAliasing", num);
                    success = (Boolean)e.Value == result;
                    break;
                case "scale_x":
                    num = (Number)e.Value;
                    result = (Number)Configuration.SetValue(sender, "GrfxScaleX", num);
                    success = (Number)e.Value == result;
                    break;
                case "scale_y":
                    num = (Number)e.Value;
                    result = (Number)Configuration.SetValue(sender, "GrfxScaleY", num);
                    success = (Number)e.Value == result;
                    break;
                case "center_x":
                    num = (Number)e.Value;
                    result = (Number)Configuration.SetValue(sender, "GrfxCenterX", num);
                    success = (Number)e.Value == result;
                    break;
                case "center_y":
                    num = (Number)e.Value;
                    result = (Number)Configuration.SetValue(sender, "GrfxCenterY", num);
                    success = (Number)e.Value == result;
                    break;
                case "current_dir":
                    if (Configuration.HasValue("CurrentDir"))
                    {
                        num = (String)e.Value;
                        // Blank paths and paths to directories that do not exist are refused
                        // without writing anything.
                        if (!String.IsNullOrWhiteSpace(num) && System.IO.Directory.Exists(num))
                        {
                            result = (String)Configuration.SetValue(sender, "CurrentDir", num);
                            success = (String)e.Value == result;
                        }
                        else
                        {
                            // The unchanged CurrentDir value is reported as the value kept.
                            result = (String)Configuration.GetValue("CurrentDir");
                            success = false;
                        }
                    }
                    else
                        result = null;
                    break;
                default:
                    result = null;
                    break;
            }
            if (!success)
                throw new ValueLimitedException(e.Name, result);
        }
#endregion
    }
}
