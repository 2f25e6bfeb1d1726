/*
 * Wraps the Logo dictionary with a mode that governs writes. Free stores any key, Monitored only
 * updates existing keys, converting strings to numbers or booleans and numbers to strings and
 * raising ValueChanging then ValueChanged, and Locked rejects writes through the indexer. Keys are
 * lowercased on every access, so names are case-insensitive, and InternalSet writes past every
 * check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Logos
{
  /// <summary>
  /// Super-dictionary used for Logo's globals, PRIM's members, etc.
  /// 
  /// This lets us control customer visibility and modifiability of global/member 'variables', and observe their changes.
  /// 
  /// This allow us to route specific 'variables' to interact with UI elements.
  /// </summary>

  public sealed class LogoSysDictionary: LogoDictionary{
    public bool Monitored{ get; private set; }
    public bool Locked{ get; private set; }
    public enum Mode{Free, Monitored, Locked}

    public override object this[string key]{
      get{
        lock(items){ object val; if(items.TryGetValue(key.ToLower(), out val)) return val; }
        throw new KeyNotFoundException(string.Format(Variables.VariableMessages.KeyNotFound, key));
      }
      set{
        var gkey=key.ToLower();

        // Locked is tested only after Monitored, since the constructor never sets Locked without
        // Monitored.
        if(!Monitored) lock(items) items[gkey]=value; else{ if(Locked) throw new LogoRunException(Variables.VariableMessages.CollectionReadOnly, null);

          lock(items){
            if(items.TryGetValue(gkey, out var old)){
              // A value of the same type is stored as is. Otherwise only a string into a double or
              // bool key, or a double into a string key, is accepted.
              var change=false; object val=null;

              // for Int/Float/Bool, do type conversion if needed

              if(value.GetType()==old.GetType()){ val=value; change=true; }
              else if(value is string text){
                if(old is double){
                  // Example: old 3.0 and text "2.5" store 2.5. Unparseable text leaves change
                  // false, so the mismatch below is thrown.
                  if(double.TryParse(text, NumberStyles.Float, Logos.Configuration.NumFormat, out var num)){ val=num; change=true; }
                }
                else if(old is bool){
                  if(text.ToLower()==Keywords.TRUE){ val=true; change=true; }
                  else if(text.ToLower()==Keywords.FALSE){ val=false; change=true; }
                }
              }
              else if((old is string) && (value is double))
                { val=((double)value).ToString(Logos.Configuration.NumFormat); change=true; }

              if(change){
                // Handlers run while the lock is held. A ValueLimitedException replaces the value
                // with its Value, and any other exception cancels the write without an error.
                try{
                  OnValueChanging(gkey, val);
                } catch(ValueLimitedException e){ val=e.Value; } catch{ change=false; } finally{ if(change){ items[gkey]=val; OnValueChanged(gkey, val); } }
                return;
              }

              throw new LogoRunException(Variables.VariableMessages.ProtectedTypeMismatch, null);
            }

            throw new KeyNotFoundException(string.Format(Variables.VariableMessages.KeyNotFound, key));
          }
        }
      }
    }

    public event SingleValueChangeEventHandler ValueChanging;

    void OnValueChanging(string name, object val){ if(ValueChanging is not null) ValueChanging(this, new ValueChangeEventArgs(name, val)); }

    public event SingleValueChangeEventHandler ValueChanged;

    void OnValueChanged(string name, object val){ if(ValueChanged is not null) ValueChanged(this, new ValueChangeEventArgs(name, val)); }

    /// <summary>
    /// Adds or replaces regardless of mode and raises no events.
    /// </summary>
    public void InternalSet(string key, object val){ lock(items) items[key.ToLower()]=val; }

    public LogoSysDictionary(int capacity, Mode mode):base(capacity){
      switch(mode){
        case Mode.Free:       Monitored=Locked=false; break;
        case Mode.Monitored:  Monitored=true; Locked=false; break;
        case Mode.Locked:
        // Any unknown mode falls back to Locked.
        default:              Monitored=Locked=true; break;
      }
    }
  }
}
