/*
 * Turns Logo colour arguments into LogoColor values, using named basic colours and indexed
 * palettes. The static constructor fills the name table and four 1000-entry gradient palettes
 * before any instance exists. Each instance holds a reference to its current palette, which starts
 * as the shared rainbow table; the modified flag marks when that reference is the instance's own
 * dictionary, so the first AddColor copies a shared table before writing. FromResult sends a
 * collection to FromCollection, a number or numeric string to FromIndex, and any other non-blank
 * string to FromName.
 */
using System;
using System.Collections.Generic;

namespace Logos
{
  public class Palette
  {
    /// <summary>
    /// Converts a 0–255 channel to the 0–100 scale used by Logo lists: 255 becomes 100.0 and 0
    /// stays 0.0.
    /// </summary>
    public const double CScale = 100.0 / 255.0;
    /// <summary>
    /// False while current may be a shared static palette; AddColor reads it to decide whether to
    /// copy before writing.
    /// </summary>
    private bool modified = false;

    private Dictionary<int, LogoColor> current = paletteRainbow;

    static private readonly Dictionary<string, LogoColor> basicColors = new Dictionary<string, LogoColor>(24);
    static private readonly Dictionary<string, Dictionary<int, LogoColor>> palettes = new Dictionary<string, Dictionary<int, LogoColor>>(8);

    /// <summary>
    /// Declared before the palette fields so it already holds 1000 when their capacities are
    /// evaluated, since static initializers run in textual order.
    /// </summary>
    static private readonly int defaultSize = 1000;
    static private readonly Dictionary<int, LogoColor> paletteRainbow = new Dictionary<int, LogoColor>(defaultSize);
    static private readonly Dictionary<int, LogoColor> paletteBlue2Red = new Dictionary<int, LogoColor>(defaultSize);
    static private readonly Dictionary<int, LogoColor> paletteHot = new Dictionary<int, LogoColor>(defaultSize);
    static private readonly Dictionary<int, LogoColor> paletteBlendSnow = new Dictionary<int, LogoColor>(defaultSize);

    static Palette()
    {
      basicColors.Add(Logos.Variables.ColorNames.DEFAULTBG, Configuration.DefaultBkgColor);
      basicColors.Add(Logos.Variables.ColorNames.DEFAULTPEN, Configuration.DefaultPenColor);

      basicColors.Add(Logos.Variables.ColorNames.BLACK, LogoColor.Black);
      basicColors.Add(Logos.Variables.ColorNames.BLUE, new LogoColor(4278190335)); // 255
      basicColors.Add(Logos.Variables.ColorNames.GREEN, new LogoColor(4278222848));
      basicColors.Add(Logos.Variables.ColorNames.CYAN, new LogoColor(4278255615)); // 65535
      basicColors.Add(Logos.Variables.ColorNames.RED, new LogoColor(4294901760)); // 16711680
      basicColors.Add(Logos.Variables.ColorNames.MAGENTA, new LogoColor(4294902015)); // 16711935
      basicColors.Add(Logos.Variables.ColorNames.YELLOW, new LogoColor(4294967040)); // 16776960
      basicColors.Add(Logos.Variables.ColorNames.WHITE, LogoColor.White); // 4294967295

      // AARRGGBB
      basicColors.Add(Logos.Variables.ColorNames.BROWN, new LogoColor(4289014314)); //  FFA52A2A
      basicColors.Add(Logos.Variables.ColorNames.TAN, new LogoColor(4291998860)); // FFD2B48C
      basicColors.Add(Logos.Variables.ColorNames.FOREST, new LogoColor(4280453922));  // FF228B22
      basicColors.Add(Logos.Variables.ColorNames.AQUA, new LogoColor(4278255615)); // FF00FFFF
      basicColors.Add(Logos.Variables.ColorNames.SALMON, new LogoColor(4294606962));
      basicColors.Add(Logos.Variables.ColorNames.PURPLE, new LogoColor(4286578816)); // FF800080
      basicColors.Add(Logos.Variables.ColorNames.ORANGE, new LogoColor(4294944000)); // FFFFA500
      basicColors.Add(Logos.Variables.ColorNames.GREY, new LogoColor(4286611584)); // FF808080
      basicColors.Add(Logos.Variables.ColorNames.TRANSPARENT, LogoColor.Transparent);

      InitializeRainbow();
      InitializeBlue2Red();
      InitializeBlendSnow();
      InitializeHot();
    }

    static public LogoColor FromName(string name)
    {
      LogoColor c;
      // Lookup is by lower-cased name, so "Red" and "RED" match the same entry; an unknown name
      // falls through to black instead of failing.
      if (basicColors.TryGetValue(name.ToLower(), out c))
        return c;
      return LogoColor.Black;
    }

    /// <summary>
    /// Builds three overlapping Gaussian curves over keys 0..999. At jj = 0, r truncates to 0, g to
    /// 49 and b is 255; at jj = 999, r is 255, g is 66 and b is 0.
    /// </summary>
    static private void InitializeRainbow()
    {
      // Растягивание на большое количество требует локальной подстройки параметров
      double k = 0.000008;
      int r, g, b;

      for (int jj = 0; jj < defaultSize; jj++)
      {
        if (jj < 873)
          r = (int)(255 * Math.Exp(-k * (jj - 873) * (jj - 873)));
        else
          r = 255;

        if (jj < 382)
          g = (int)(255 * Math.Exp(-1.4 * k * (jj - 382) * (jj - 382)));
        else if (jj > 652)
          g = (int)(255 * Math.Exp(-1.4 * k * (jj - 652) * (jj - 652)));
        else
          g = 255;

        if (jj > 150)
          b = (int)(255 * Math.Exp(-k * (jj - 150) * (jj - 150)));
        else
          b = 255;

        paletteRainbow.Add(jj, LogoColor.FromRGBA(r, g, b));
      }

      palettes.Add(Logos.Variables.ColorNames.RAINBOW, paletteRainbow);
    }

    static private void InitializeBlue2Red()
    {
      // Растягивание на большое количество требует локальной подстройки параметров
      double k = 0.0000045;
      int r, g, b;

      for (int jj = 0; jj < defaultSize; jj++)
      {
        if (jj < 923)
          r = (int)(255 * Math.Exp(-k * (jj - 923) * (jj - 923)));
        else
          r = 255;

        // Two Gaussians centred at 0 and 1023 plus an offset of 15: jj = 0 gives 115, jj = 500
        // gives 15 and jj = 999 gives 112.
        g = (int)((100 * (Math.Exp(-9 * k * jj * jj) + Math.Exp(-9 * k * (jj - 1023) * (jj - 1023))) + 15));

        if (jj > 100)
        {
          b = (int)(255 * Math.Exp(-k * (jj - 100) * (jj - 100)));
          if (b > 255)
            b = 255;
        }
        else
          b = 255;

        paletteBlue2Red.Add(jj, LogoColor.FromRGBA(r, g, b));
      }

      palettes.Add(Logos.Variables.ColorNames.BLUE2RED, paletteBlue2Red);
    }

    static private void InitializeHot()
    {
      int r, g, b;
      double k = 0.000015;
      double n = 0.0120830486676530504;

      for (int i = 0; i < defaultSize; i++)
      {
        if (i <= 100)
          r = 0;
        else if ((i > 100) && (i <= 650))
          r = (int)(255 * Math.Exp(-0.7 * k * (i - 650) * (i - 650)));
        else
          r = 255;

        if (i <= 400)
          g = 0;
        else if ((i > 400) && (i <= 1000))
          g = (int)(255 * Math.Exp(-1.1 * k * (i - 1000) * (i - 1000)));
        else
          g = 255;

        // At i = 130 the sine argument is about 1.571, so b reaches about 255. There the first
        // exponential of the other branch equals 1, so the curve continues without a jump.
        if (i <= 130)
          b = (int)(255 * Math.Sin(i * n));
        else
          b = (int)(255 * Math.Exp(-0.5 * k * (i - 130) * (i - 130))) + (int)(255 * Math.Exp(-28 * k * (i - 1024) * (i - 1024)));

        paletteHot.Add(i, LogoColor.FromRGBA(r, g, b));
      }
      palettes.Add(Logos.Variables.ColorNames.HOT, paletteHot);
    }

    static private void InitializeBlendSnow()
    {
      int r, g, b;
      double k = 0.0000045;

      for (int jj = 0; jj < defaultSize; jj++)
      {
        // At jj = 0 this gives r = 2, g = 26 and b = 244; near jj = 999 all three channels
        // approach 255.
        r = (int)(255 * Math.Exp(-k * (jj - 1000) * (jj - 1000)));
        g = (int)(255 * Math.Exp(-0.5 * k * (jj - 1000) * (jj - 1000)));

        if (jj < 300)
          b = (int)(255 * Math.Exp(-0.1 * k * (jj - 300) * (jj - 300)));
        else
          b = 255;

        paletteBlendSnow.Add(jj, LogoColor.FromRGBA(r, g, b));
      }

      palettes.Add(Logos.Variables.ColorNames.BLENDSNOW, paletteBlendSnow);
    }

    public Palette()
    {
    }

    public Palette(Palette src)
    {
      // The source dictionary is shared, not copied. Because modified starts false here, the first
      // AddColor on this instance clones it before writing.
      current = src.current;
    }

    public void SetCurrent(string name)
    {
      Dictionary<int, LogoColor> pal;

      // A blank or unknown name falls back to the rainbow palette rather than raising an error.
      if (string.IsNullOrWhiteSpace(name) || !palettes.TryGetValue(name.ToLower(), out pal))
        pal = paletteRainbow;

      lock (current)
      {
        // Cleared because the assigned table is a shared static palette, so later AddColor calls
        // must copy it first.
        modified = false;
        current = pal;
      }
    }

    public void SetCurrent(ILogoRCollection a)
    {
      int cnt = 0;
      // Keys run 0, 1, 2… in enumeration order. An empty collection leaves an empty palette, on
      // which FromIndex throws for any index without a match.
      var pal = new Dictionary<int, LogoColor>();

      foreach (var c in a)
      {
        var ac = c as ILogoRCollection;
        if (ac != null)
          pal.Add(cnt++, FromCollection(ac));
        else
          throw new LogoRunException(ParserMessages.ExpectedCollection, null);
      }

      lock (current)
      {
        // The dictionary was built here and belongs to this instance, so AddColor may write to it
        // directly.
        modified = true;
        current = pal;
      }
    }

    public void SetCurrent(object o)
    {
      var s = o as string;
      if (s != null)
        SetCurrent(s);
      else
      {
        var a = o as ILogoRCollection;
        if (a != null)
          SetCurrent(a);
        else
          throw new LogoRunException(ParserMessages.ExpectedStringOrCollection, null);
      }
    }

    private static LogoArray GetArray(Dictionary<int, LogoColor> pal)
    {
      // Entries are packed densely. Keys 0 and 5, for example, land at array positions 0 and 1.
      var arr = new LogoArray(pal.Count, false);
      int i = 0;

      foreach (var kvp in new SortedDictionary<int, LogoColor>(pal)) // in index order; SETCOLOR may leave gaps
      {
        var c = kvp.Value;
        arr[i++] = new LogoArray(CScale * c.R, CScale * c.G, CScale * c.B, CScale * c.A);
      }
      return arr;
    }

    public LogoArray GetArray(string name)
    {
      Dictionary<int, LogoColor> pal;

      // A blank or unknown name exports the instance's current palette instead of a built-in one.
      if (string.IsNullOrWhiteSpace(name) || !palettes.TryGetValue(name.ToLower(), out pal))
      {
        lock (current)
          return GetArray(current);
      }
      else
        return GetArray(pal);
    }

    public void AddColor(int idx, object o)
    {
      if (!modified)
      {
        modified = true;
        lock (current)
          current = new Dictionary<int, LogoColor>(current);
      }

      var c = FromResult(o);

      lock (current)
        current[idx - Configuration.DefOriginValue] = c;
    }

    public void AddColor(int idx, object o, double alpha)
    {
      if (!modified)
      {
        modified = true;
        lock (current)
          current = new Dictionary<int, LogoColor>(current);
      }

      var c = FromResult(o, alpha);

      lock (current)
        current[idx - Configuration.DefOriginValue] = c;
    }

    public LogoColor FromIndex(int index)
    {
      // Keys are stored relative to DefOriginValue, the same shift AddColor applies.
      index -= Configuration.DefOriginValue;
      LogoColor c;

      if (current.TryGetValue(index, out c))
        return c;
      else // Will throw an exception if the current palette is empty
      {
        // With no exact key, the loop picks the nearest key. On keys 0..999, a request for key
        // 1500 returns entry 999; on a tie, the key met first in enumeration wins because the test
        // is strict.
        int d, j = 0, i = Int32.MaxValue;
        lock (current)
        {
          foreach (var kvp in current)
          {
            d = Math.Abs(kvp.Key - index);
            if (d < i)
            {
              j = kvp.Key;
              i = d;
            }
          }

          return current[j];
        }
      }
    }

    public LogoColor FromCollection(ILogoRCollection rgba_def)
    {
      var rgba = rgba_def.ToVector();

      if (rgba.Length == 3 || rgba.Length == 4)
      {
        int alpha;

        // Components are percentages scaled by 2.56 and clamped to 0..255. For example, 50 gives
        // 128, and 100 gives 256, which is clamped to 255.
        int r = (int)(2.56 * rgba[0]);
        if (r > 255)
          r = 255;
        if (r < 0)
          r = 0;
        int g = (int)(2.56 * rgba[1]);
        if (g > 255)
          g = 255;
        if (g < 0)
          g = 0;
        int b = (int)(2.56 * rgba[2]);
        if (b > 255)
          b = 255;
        if (b < 0)
          b = 0;

        if (rgba.Length == 4)
        {
          alpha = (int)(2.56 * rgba[3]);
          if (alpha > 255)
            alpha = 255;
          if (alpha < 0)
            alpha = 0;
        }
        else
          alpha = 255;

        return LogoColor.FromRGBA(r, g, b, alpha);
      }
      else
        throw new LogoRunException(
          string.Format(ParserMessages.CollectionLengthError, "3-4")
          , null);
    }

    public LogoColor FromResult(object result)
    {
      var rgba_def = result as ILogoRCollection;
      if (rgba_def != null)
        return FromCollection(rgba_def);
      if (result is double)
        return FromIndex((int)Math.Round((double)result));
      else
      {
        var s = result as string;
        if (!string.IsNullOrWhiteSpace(s))
        {
          double idx = 0;
          // A string that parses under Configuration.NumFormat is treated as a palette index; any
          // other string is looked up as a colour name.
          if (double.TryParse(s, System.Globalization.NumberStyles.Float, Configuration.NumFormat, out idx))
            return FromIndex((int)Math.Round(idx));
          else
            return Palette.FromName(s);
        }
        else
          throw new LogoRunException(ParserMessages.ExpectedColor, null);
      }
    }

    public LogoColor FromResult(object result, double alpha)
    {
      var c = FromResult(result);
      // Alpha is a percentage passed to ScaleA as a fraction, so 50 becomes 0.5; negative values
      // become 0.
      if (alpha < 0.0)
        alpha = 0;
      c.ScaleA(0.01 * alpha);
      return c;
    }
  }
}
