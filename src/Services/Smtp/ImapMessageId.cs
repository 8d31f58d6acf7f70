using System.Buffers.Text;
using System.Globalization;
using System.Text;

namespace CalriRel.Services.Smtp;

/// <summary>
/// Immutable identity of an IMAP message. It stays valid between invocations
/// as long as the message is not expunged and the folder's UIDVALIDITY is unchanged.
/// </summary>
internal readonly record struct ImapMessageId(string Folder, uint UidValidity, uint Uid)
{
    // '\u001F' (UNIT SEPARATOR) cannot appear in folder names obtained from a server.
    private const char Separator = '\u001F';
    private const string Version = "1";

    public string Encode()
    {
        // Folder goes last because it is free text; TryDecode splits into at most four parts, so
        // separators inside it survive. Example: "1␟5␟42␟INBOX".
        string raw = string.Create(CultureInfo.InvariantCulture, $"{Version}{Separator}{UidValidity}{Separator}{Uid}{Separator}{Folder}");
        return Base64Url.EncodeToString(Encoding.UTF8.GetBytes(raw));
    }

    public static bool TryDecode(string? value, out ImapMessageId result)
    {
        result = default;

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string raw;
        try
        {
            raw = Encoding.UTF8.GetString(Base64Url.DecodeFromChars(value.AsSpan()));
        }
        catch (FormatException)
        {
            return false;
        }

        // A limit of 4 keeps everything after the third separator in the folder part.
        string[] parts = raw.Split(Separator, 4);
        // A version other than "1" is rejected rather than misread.
        if (parts.Length != 4
            || parts[0] != Version
            || !uint.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint uidValidity)
            || !uint.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint uid))
        {
            return false;
        }

        result = new ImapMessageId(parts[3], uidValidity, uid);
        return true;
    }
}
