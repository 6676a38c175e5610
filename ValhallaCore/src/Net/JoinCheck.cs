namespace Valhalla.Core.Net;

/// <summary>The compatibility rule for two games meeting: who may play together, and why not when they may not.</summary>
public static class JoinCheck
{
    /// <summary>The wire version; client and server must match exactly.</summary>
    public const int Protocol = 2;

    /// <summary>Why a would-be player may not join, or null if he may: a different wire version or a wrong password.</summary>
    public static string? Refusal(int clientProtocol, string clientPassword, string serverPassword)
    {
        // The version is checked first, so a mismatched client hears that rather than a password
        // result.
        if (clientProtocol != Protocol)
            return $"Servern kör en annan version av spelet (protokoll {Protocol}, ditt {clientProtocol}).";
        // An empty server password lets anyone in. Otherwise the match must be exact and
        // case-sensitive.
        if (serverPassword.Length > 0 && clientPassword != serverPassword)
            return "Fel lösenord.";
        return null;
    }
}
