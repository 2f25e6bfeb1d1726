/*
 * Wraps a Function as an INamed item, taking its name, hash and text from it; Seal sets a one-way
 * flag.
 */
namespace Logos
{
  public sealed class VTEntry : INamed
  {
    public Function Ref { get; set; }

    public bool Sealed { get; private set; }

    public void Seal()
    { Sealed = true; }

    public VTEntry(Function f, bool s = false)
    {
      Ref = f;
      Sealed = s;
    }

    public string Name
    { get { return Ref.Name; } }

    public int Hash
    { get { return Ref.Hash; } }

    public override int GetHashCode()
    { return Ref.Hash; }

    public override string ToString()
    { return Ref.ToString(); }
  }
}
