/*
 * Holds one named configuration value with optional lower and upper bounds, all stored as dynamic
 * so comparisons and formatting are resolved at runtime. SetValue accepts a value of the stored
 * value's exact runtime type, or a string parsed to that type, clamps it to the bounds and
 * notifies Configuration only when the stored value changes. Reflection turns the entry into a
 * CfgString with every value rendered as text.
 */
using System;
using System.Globalization;
using System.Xml.Serialization;

namespace Logos {
	/// <summary>
	/// Named config entry with optional limits
	/// </summary>
	public sealed class ConfigEntry : NamedObject {
		[XmlIgnore]
		private dynamic val;
		[XmlIgnore]
		private dynamic min;
		[XmlIgnore]
		private dynamic max;

		/// <summary>
		/// Parses string of given value type
		/// </summary>
		/// <returns>Parsed value or null</returns>
		public static object Parse(string src, Type t) {
			// Types other than int, double, float, bool and string give null, just as a failed
			// parse does, so callers cannot tell the two apart.
			if (t == typeof(int)) {
				int ret;
				return int.TryParse(src, out ret)?(object)ret:null;
			} else if (t == typeof(double)) {
				double ret;
				return double.TryParse(src, NumberStyles.Float, Configuration.NumFormat, out ret)?(object)ret:null;
			} else if (t == typeof(float)) {
				float ret;
				return float.TryParse(src, NumberStyles.Float, Configuration.NumFormat, out ret)?(object)ret:null;
			} else if (t == typeof(bool)) {
				bool ret;
				return bool.TryParse(src, out ret)?(object)ret:null;
			} else if (t == typeof(string)) {
				return src;
			} else {
				return null;
			}
		}

		[XmlIgnore]
		public object Value {
			get {
				return val;
			}
		}

		/// <summary>
		/// Sets value if not ReadOnly, converts strings, clamps values
		/// </summary>
		/// <returns>true if value has been set</returns>
		public bool SetValue(object setter, object vnew) {
			if (ReadOnly) {
				return false;
			}
			// The runtime type must match exactly, so an int given for a double entry is rejected,
			// while the string "3.5" is parsed to a double.
			if (vnew.GetType() != val.GetType()) {
				if (vnew is string) {
					vnew = Parse((string)vnew, val.GetType());
					if (vnew == null) {
						return false;
					}
				} else {
					return false;
				}
			}
			var oldVal = val;
			// With min 0 and max 10, -3 stores 0, 15 stores 10 and 4 stores 4.
			if (min != null && (dynamic)vnew < min) {
				val = min;
			} else {
				if (max != null && (dynamic)vnew > max) {
					val = max;
				} else {
					val = vnew;
				}
			}
			// Both sides are dynamic, so the comparison uses the value type's own operator, and
			// setting an equal value raises no change event.
			if (oldVal != val) {
				Configuration.OnValueChanged(setter, this);
			}
			return true;
		}

		[XmlIgnore]
		public object Min {
			get {
				return min;
			}
		}

		[XmlIgnore]
		public object Max {
			get {
				return max;
			}
		}

		[XmlIgnore]
		public bool ReadOnly { get; private set; }

		[XmlIgnore]
		public bool Persistent { get; private set; }

		/// <summary>
		/// Null bounds disable clamping in SetValue and leave Min and Max unset in Reflection.
		/// </summary>
		public ConfigEntry(string name, object val, bool readOnly = true, bool persistent = true) : base(name) {
			this.val = val;
			ReadOnly = readOnly;
			Persistent = persistent;
			Type t = this.val.GetType();
			this.min = null;
			this.max = null;
		}

		public ConfigEntry(string name, object val, object min, object max, bool readOnly = true, bool persistent = true) : base(name) {
			this.val = val;
			ReadOnly = readOnly;
			Persistent = persistent;
			this.min = min;
			this.max = max;
		}

		public CfgString Reflection {
			get {
				var ret = new CfgString();
				ret.Name = Name;
				ret.ValueType = (string)val.GetType().Name;
				// Floating-point values use Configuration.NumFormat, the same format Parse reads
				// with, so the text parses back.
				if (val is double || val is float) {
					ret.Value = (string)val.ToString(Configuration.NumFormat);
					if (min != null) {
						ret.Min = (string)min.ToString(Configuration.NumFormat);
						ret.MinSpecified = true;
					}
					if (max != null) {
						ret.Max = (string)max.ToString(Configuration.NumFormat);
						ret.MaxSpecified = true;
					}
				} else {
					ret.Value = (string)val.ToString();
					if (min != null) {
						ret.Min = (string)min.ToString();
						ret.MinSpecified = true;
					}
					if (max != null) {
						ret.Max = (string)max.ToString();
						ret.MaxSpecified = true;
					}
				}
				ret.ReadOnly = ReadOnly;
				return ret;
			}
		}
	}
}
