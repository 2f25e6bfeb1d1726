namespace Logos
{
    public enum BkgMode { Color, Image, Fx }
}
