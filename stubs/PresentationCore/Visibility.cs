// Stand-in for WPF's PresentationCore where WPF cannot be loaded (the headless test runs on Linux): only the
// Visibility enum, with the members the headless code names. It lets a class whose field is a Visibility load,
// such as IlluminationModuleViewModel (TranslationYVisibility), and with it IlluminationModuleComponent, whose
// base is built over that view model. The member values are this stand-in's own.
namespace System.Windows
{
    /// <summary>
    /// Whether an element is shown.
    /// </summary>
    public enum Visibility : byte
    {
        Visible,
        Collapsed
    }
}
