using Wing.Api;

namespace Wing.UI;

/// <summary>
/// What the cards ask the shell to do.
/// <para>
/// Cards do not import Avalonia, so a click that should reach the window goes
/// through this interface.
/// </para>
/// </summary>
public interface ICardActions
{
    void Ask(string question);
    void Replies();
    /// <summary>
    /// The suggestion comes along with the text, so the shell knows which one was copied.
    /// </summary>
    void Copy(string text, Suggestion? from);
    void Put(Suggestion suggestion);
    /// <summary>Ask about the page behind the window.</summary>
    void AskPage(string question);
    void ToggleVoice();
    void AddPicture();
    void RemovePicture();
    void OpenAccount();
}

/// <summary>
/// What the account disclosure asks the shell to do.
/// </summary>
public interface IAccountActions
{
    void SignInGoogle();
    void SignInEmail(string email);
    void SignOut();
    void SeePlans();
    void SetOrb(bool on);
    /// <summary>
    /// Turn starting at login on or off.
    /// </summary>
    void SetAutostart(bool on);
    void SetTrail(bool on);
    /// <summary>
    /// Run the installer's own updater.
    /// </summary>
    void GetUpdate();
    /// <summary>
    /// Download the account's data.
    /// </summary>
    void ExportData();
    /// <summary>
    /// Erase the account's data.
    /// </summary>
    void DeleteData();
    void SetAmbient(bool on);
    void SetReadAloud(bool on);
    /// <summary>
    /// Switch a watchlist group, or -- with the original app key -- one
    /// app. See <c>LinuxAmbient.Watches</c> for the rules.
    /// </summary>
    void SetWatch(string group, bool on);
}
