/*
 * Specific UI controls; only the slider adds a member, SetRange, with step defaulting to 0.
 */
namespace Logos
{
    public interface ILogoUiSlider : ILogoUiControl
    {
        void SetRange(double min, double max, double step = 0d);
    }
    public interface ILogoUiButton : ILogoUiControl
    {
    }
    public interface ILogoUiTxtBox : ILogoUiControl
    {
    }
    public interface ILogoUiLabel : ILogoUiControl
    {
    }
}
