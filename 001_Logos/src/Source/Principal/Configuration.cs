using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Reflection;
using Logos.Properties;

namespace Logos
{
    /// <summary>
    /// Represents the configuration settings.
    /// </summary>
    public sealed class Configuration : IDisposable
    {
        /// <summary>
        /// Language of the programming language.
        /// </summary>
        public static Language CodeLanguage = Language.EN;

        /// <summary>
        /// Language of the user interface.
        /// </summary>
        public static Language UILanguage = Language.EN;

        /// <summary>
        /// Determines if newlines are allowed inside brackets.
        /// </summary>
        public static bool AcceptNewlineInBrackets { get; private set; }

        /// <summary>
        /// Determines if newlines are allowed before code blocks;
        /// </summary>
        public static bool AcceptNewlineBeforeBlocks { get; private set; }

        /// <summary>
        /// Determines if newlines are allowed inside parentheses.
        /// </summary>
        public static bool AcceptNewlineInParentheses
        {
            get
            {
                // Either bracket or block newlines being allowed is enough to allow them in
                // parentheses.
                return AcceptNewlineInBrackets | AcceptNewlineBeforeBlocks;
            }
        }

        /// <summary>
        /// Numerical format.
        /// </summary>
        public static NumberFormatInfo NumFormat { get; private set; }

        private static LogoColor defaultBkgColor = LogoColor.White;
        private static LogoColor defaultPenColor = LogoColor.Black;

        /// <summary>
        /// The default background color of the graphics window.
        /// </summary>
        public static LogoColor DefaultBkgColor
        {
            get { return defaultBkgColor; }
        }

        /// <summary>
        /// The default color of the pen of the turtle.
        /// </summary>
        public static LogoColor DefaultPenColor
        {
            get { return defaultPenColor; }
        }

        /// <summary>
        /// Collection of all the include directories.
        /// </summary>
        public static string[] Includes { get; private set; }

        /// <summary>
        /// Mode of <c>DefOriginMode</c>:
        /// 0 = 0, 0; 1 = window center; 2 = top left corner; 3 = bottom left corner.
        /// </summary>
        public static int DefOriginValue
        {
            get
            {
                // Read from the cached field so the getter needs no lock or dictionary lookup;
                // SetValue keeps this field in step by reflection.
                return cached_DefOriginValue;
            }
            private set
            {
                // The cache is written before the dictionary, and the dictionary update passes a
                // null setter.
                cached_DefOriginValue = value;
                UpdateDictionary(value, "DefOriginValue");
            }
        }
        private static int cached_DefOriginValue;

        /// <summary>
        /// <c>false</c> indicates Logo programs stop running when trying to go over +/-Infinity/NaN results.
        /// </summary>
        public static bool AllowInfNaN
        {
            get
            {
                return cached_AllowInfNaN;
            }
            private set
            {
                cached_AllowInfNaN = value;
                UpdateDictionary(value, "AllowInfNaN");
            }
        }
        private static bool cached_AllowInfNaN;

        /// <summary>
        /// <c>true</c> recuerda que todos los valores de las expresiones son criticos o irrevocables (no se pueden cambiar) y confirmar si se pueden remover (desde el interprete).
        /// </summary>
        public static bool DetectExprBreak
        {
            get
            {
                return cached_DetectExprBreak;
            }
            private set
            {
                cached_DetectExprBreak = value;
                UpdateDictionary(value, "DetectExprBreak");
            }
        }
        private static bool cached_DetectExprBreak;

        /// <summary>
        /// <c>true</c> forces graphical controllers to be updated on each change.
        /// </summary>
        public static bool GrfxRefresh
        {
            get
            {
                return cached_GrfxRefresh;
            }
            private set
            {
                cached_GrfxRefresh = value;
                UpdateDictionary(value, "GrfxRefresh");
            }
        }
        private static bool cached_GrfxRefresh;

        private static void UpdateDictionary(object val, string name)
        {
            ConfigEntry cfg;
            // Entries are keyed by the hash of the lower-cased name, so names differing only in
            // case share one entry. This path only updates the dictionary; it never touches the
            // cached_ field, so it does not loop back into the property setter.
            int nameHash = name.ToLower().GetHashCode();
            lock (configSet)
            {
                if (configSet.TryGetValue(nameHash, out cfg))
                {
                    cfg.SetValue(null, val);
                }
                else
                {
                    cfg = new ConfigEntry(name, val, false);
                    configSet.Add(cfg.Hash, cfg);
                }
            }
        }

        /// <summary>
        /// Occurs when the value of a configuration entry changes.
        /// </summary>
        public static event ValueChangeEventHandler ValueChanged = null;

        /// <summary>
        /// Raises the <c>ValueChanged</c> event.
        /// </summary>
        public static void OnValueChanged(object setter, ConfigEntry cfg)
        {
            ValueChangeEventArgs e;
            // With no subscriber nothing is queued, so changes made while suspended are not
            // replayed later.
            if (ValueChanged != null && cfg != null)
            {
                // Locking delayedChanges serializes this with ResumeNotifications, so a change is
                // either queued before the flush or raised after it.
                lock (delayedChanges)
                {
                    e = new ValueChangeEventArgs(cfg.Name, cfg.Value);
                    if (!suspendNotifications)
                    {
                        var list = new List<SetterValue>();
                        list.Add(new SetterValue(setter, e));
                        // The sender is the entry dictionary, and each immediate change arrives as
                        // a one-item list.
                        ValueChanged(configSet, list);
                    }
                    else
                    {
                        delayedChanges.Add(new SetterValue(setter, e));
                    }
                }
            }
        }

        private static volatile bool suspendNotifications = false;
        private static List<SetterValue> delayedChanges = new List<SetterValue>();

        /// <summary>
        /// Suspends the <c>ValueChanged</c> notifications.
        /// The notifications will be raised once the <c>ResumeNotifications</c> method is called.
        /// </summary>
        public static void SuspendNotifications()
        {
            // Set without the lock; the field is volatile so OnValueChanged sees it on its next
            // check.
            suspendNotifications = true;
        }

        /// <summary>
        /// Resumes the <c>ValueChanged</c> notifications.
        /// </summary>
        public static void ResumeNotifications()
        {
            lock (delayedChanges)
            {
                if (ValueChanged != null)
                {
                    // Handlers receive the queue itself, which is cleared right after they return,
                    // so a handler that keeps the list must copy it.
                    ValueChanged(configSet, delayedChanges);
                }
                // Cleared inside the lock so a waiting OnValueChanged sees notifications as
                // resumed and raises directly.
                suspendNotifications = false;
                delayedChanges.Clear();
            }
        }

        private static readonly Dictionary<int, ConfigEntry> configSet = new Dictionary<int, ConfigEntry>();
        private static Configuration singleton = null;
        private bool disposed = false;

        /// <summary>
        /// Private so the only instance is the one built by the static constructor; the check
        /// rejects any second construction.
        /// </summary>
        private Configuration()
        {
            if (singleton != null)
                throw new ApplicationException("Repeated configuration read.");
            var settings = Logos.Properties.Settings.Default;
            CfgString cs;
            Type t;
            dynamic val, min, max;
            // Every stored setting that is a CfgString becomes an entry. Because this runs before
            // InitializeDictionary, saved values win over the built-in defaults.
            foreach (SettingsProperty sp in settings.Properties)
            {
                cs = settings[sp.Name] as CfgString;
                if (cs != null)
                {
                    // ValueType holds the CLR short name ("Int32", "Single", "Double", "Boolean");
                    // anything else is kept as a string.
                    if (cs.ValueType == typeof(int).Name) t = typeof(int);
                    else if (cs.ValueType == typeof(float).Name) t = typeof(float);
                    else if (cs.ValueType == typeof(double).Name) t = typeof(double);
                    else if (cs.ValueType == typeof(bool).Name) t = typeof(bool);
                    else t = typeof(string);
                    // Min and Max are parsed to the same type as the value so the type check in
                    // SetValue accepts them.
                    val = ConfigEntry.Parse(cs.Value, t);
                    if (cs.MinSpecified)
                        min = ConfigEntry.Parse(cs.Min, t);
                    else
                        min = null;
                    if (cs.MaxSpecified)
                        max = ConfigEntry.Parse(cs.Max, t);
                    else
                        max = null;
                    SetValue(this, cs.Name, val, min, max);
                }
            }
        }

        /// <summary>
        /// Save the configuration settings and release the resources.
        /// </summary>
        public void Dispose()
        {
            // Repeated calls return at once, so the settings are saved at most once per instance.
            if (disposed)
            {
                return;
            }
            disposed = true;
            // Only entries marked Persistent are written back to Settings; Save runs after the
            // lock is released.
            lock(configSet)
            {
                foreach (ConfigEntry cfg in configSet.Values)
                {
                    if (cfg.Persistent)
                    {
                        Logos.Properties.Settings.Default[cfg.Name] = cfg.Reflection;
                    }
                }
            }
            Logos.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Defaults only; an entry already present is left untouched. The Grfx and AntiAliasing
        /// entries are created with persistent = false, and the GrfxScale lower bound 1E-28 keeps
        /// the scale above zero.
        /// </summary>
        private static void InitializeDictionary()
        {
            if (!HasValue("DefOriginValue"))
                SetValue(null, "DefOriginValue", 1, 0, 1);
            if (!HasValue("AllowInfNaN"))
                SetValue(null, "AllowInfNaN", true);
            if (!HasValue("DetectExprBreak"))
                SetValue(null, "DetectExprBreak", true);
            if (!HasValue("GrfxRefresh"))
                SetCustomValue(null, "GrfxRefresh", false, true);
            if (!HasValue("GrfxScaleX"))
                SetCustomValue(null, "GrfxScaleX", false, 1.0, 1E-28, 1.7976931348623154E+302);
            if (!HasValue("GrfxScaleY"))
                SetCustomValue(null, "GrfxScaleY", false, 1.0, 1E-28, 1.7976931348623154E+302);
            if (!HasValue("GrfxCenterX"))
                SetCustomValue(null, "GrfxCenterX", false, 0.0, -1.7976931348623154E+302, 1.7976931348623154E+302);
            if (!HasValue("GrfxCenterY"))
                SetCustomValue(null, "GrfxCenterY", false, 0.0, -1.7976931348623154E+302, 1.7976931348623154E+302);
            if (!HasValue("AntiAliasing"))
                SetCustomValue(null, "AntiAliasing", false, true);
        }

        static Configuration()
        {
            AcceptNewlineInBrackets = true;
            AcceptNewlineBeforeBlocks = true;
            NumFormat = new NumberFormatInfo();
            // A fixed "." separator keeps number parsing and printing independent of the current
            // culture.
            NumFormat.NumberDecimalSeparator = ".";
            string LogoMXPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            try
            {
                // Each subdirectory of "include" beside the executing assembly is an include path;
                // any failure, such as a missing folder, leaves the list empty.
                Includes = Directory.GetDirectories(LogoMXPath + Path.DirectorySeparatorChar + "include");
            }
            catch
            {
                Includes = new string[0];
            }
            // Order matters: saved settings are loaded first, then InitializeDictionary adds only
            // the entries still missing.
            singleton = new Configuration();
            InitializeDictionary();
        }

        /// <summary>
        /// Saves the configuration settings and releases the configuration instance.
        /// </summary>
        public static void SaveAndClose()
        {
            singleton.Dispose();
            // After this call the singleton reference is null.
            singleton = null;
        }

        /// <summary>
        /// Returns if the configuration contains the specified entry.
        /// </summary>
        /// <param name="name">The name of the entry.</param>
        /// <returns></returns>
        public static bool HasValue(string name)
        {
            int nameHash = name.ToLower().GetHashCode();
            lock (configSet)
            {
                return configSet.ContainsKey(nameHash);
            }
        }

        /// <summary>
        /// Returns the current value of the specified configuration entry.
        /// If the entry does not exist, the returned value is <c>null</c>.
        /// </summary>
        /// <param name="name">The name of the entry.</param>
        /// <returns></returns>
        public static dynamic GetValue(string name)
        {
            ConfigEntry cfg;
            int nameHash = name.ToLower().GetHashCode();
            lock (configSet)
            {
                if (configSet.TryGetValue(nameHash, out cfg))
                    return cfg.Value;
                return null;
            }
        }

        /// <summary>
        /// Sets a new value to the specified configuration entry.
        /// The value returned is the new value of the entry.
        /// </summary>
        /// <param name="setter">The object setting value.</param>
        /// <param name="name">The name of the entry.</param>
        /// <param name="val">The value of the entry.</param>
        /// <param name="min">The minimum value of the entry.</param>
        /// <param name="max">The maximum value of the entry.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="val" /> is <c>null</c>.</para>
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// <para><paramref name="val" /> lies outside the [min, max] range.</para>
        /// </exception>
        public static dynamic SetValue(object setter, string name, dynamic val, dynamic min = null, dynamic max = null)
        {
            ConfigEntry cfg;
            int nameHash;
            if (val == null)
                throw new ArgumentNullException("val");
            // Runtime types must match exactly: val 1 with min 0.0 throws, because Int32 differs
            // from Double.
            if ((min != null && val.GetType() != min.GetType()) || (max != null && val.GetType() != max.GetType()))
                throw new ArgumentException("Value and range types are not the same.");

            nameHash = name.ToLower().GetHashCode();
            lock (configSet)
            {
                if (configSet.TryGetValue(nameHash, out cfg))
                {
                    cfg.SetValue(setter, val);
                }
                else
                {
                    cfg = new ConfigEntry(name, val, min, max, false);
                    configSet.Add(cfg.Hash, cfg);
                }
                // Read back what the entry actually stored, which may differ from val, so the
                // caller and the cached field get the same value.
                val = cfg.Value; //refresh

                try
                {
                    // Mirrors the value into a private static field named "cached_" + name, for
                    // example cached_DefOriginValue. The lookup is case-sensitive, so a name cased
                    // differently from the field updates only the dictionary. Writing the field,
                    // not the property, avoids recursion into UpdateDictionary.
                    var cachedField = typeof(Configuration).GetField("cached_" + name, BindingFlags.NonPublic | BindingFlags.Static);
                    if (cachedField != null)
                    {
                        cachedField.SetValue(null, val);
                    }
                }
                catch (Exception ex)
                {
                    throw new ApplicationException("Configuration not updated.", ex);
                }
            }

            return val;
        }

        /// <summary>
        /// Sets a new value to the specified configuration entry. The entry is tagged to be readonly and persistent.
        /// </summary>
        /// <param name="setter">The object setting value.</param>
        /// <param name="name">The name of the entry.</param>
        /// <param name="persistent">Determines if the entry is persistent between sessions.</param>
        /// <param name="val">The value of the entry.</param>
        /// <param name="min">The minimum value of the entry.</param>
        /// <param name="max">The maximum value of the entry.</param>
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="val" /> is <c>null</c>.</para>
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// <para><paramref name="val" /> lies outside the [min, max] range.</para>
        /// </exception>
        public static void SetCustomValue(object setter, string name, bool persistent, dynamic val, dynamic min = null, dynamic max = null)
        {
            ConfigEntry cfg;
            int nameHash;
            if (val == null)
                throw new ArgumentNullException("val");
            if ((min != null && val.GetType() != min.GetType()) || (max != null && val.GetType() != max.GetType()))
                throw new ArgumentException("Value and value range types are not the same.");

            nameHash = name.ToLower().GetHashCode();
            lock (configSet)
            {
                if (configSet.TryGetValue(nameHash, out cfg))
                {
                    cfg.SetValue(setter, val);
                }
                else
                {
                    cfg = new ConfigEntry(name, val, min, max, false, persistent);
                    configSet.Add(cfg.Hash, cfg);
                }
                // Same mirroring as SetValue, but cfg.Value is written directly and reflection
                // errors are not wrapped.
                var customCachedField = typeof(Configuration).GetField("cached_" + name, BindingFlags.NonPublic | BindingFlags.Static);
                if (customCachedField != null)
                {
                    customCachedField.SetValue(null, cfg.Value);
                }
            }
        }
    }
}
