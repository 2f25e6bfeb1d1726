/*
 * Defines the text output sink and the UI controls. Write and WriteLine take the form of event
 * handlers, and ClearAll runs when the first turtle restarts. Each control exposes its text, its
 * value, and the code to run on click or change.
 */
namespace Logos
{
    public interface ITurtleTxtOut
    {
        bool AutoActivate { get; set; }
        void WriteLine(object sender, TextOutputEventArgs e);
        void Write(object sender, TextOutputEventArgs e);
        void ClearAll();
    }

    public interface ILogoUiControl
    {
        Workspace Parent { get; }
        string GetText();
        void SetText(string text);
        object GetValue();
        void SetValue(object x);
        void SetOnClick(object code);
        void SetOnChange(object code);
        string ToString();
    }
    public interface ILogoUiListView : ILogoUiControl
    {
        /// <summary>
        /// Fills the list view from any read-only Logo collection.
        /// </summary>
        void SetItems(ILogoRCollection items);
    }
    public interface ILogoUiChkBox : ILogoUiControl
    {
        bool GetState();
        void SetState(bool state);
    }
}
