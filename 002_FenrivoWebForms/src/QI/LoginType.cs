namespace Fenrivo.WebForms.QI;

/// <summary>
/// How the controller's user signed in.
/// </summary>
public enum LoginType
{
    UserPassword,
    Nia
}
