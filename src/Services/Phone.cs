namespace WaCrm.Api.Services;

/// <summary>Normalizes a user-entered number and derives WhatsApp chat ids.</summary>
public static class Phone
{
    /// <summary>Digits only; prepends the default country code to trunk-prefixed local numbers.</summary>
    public static string? Normalize(string? input, string defaultCc)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;
        if (input.Contains('@')) input = input.Split('@')[0];
        var digits = new string(input.Where(char.IsDigit).ToArray());
        if (digits.Length == 0) return null;
        // An international "00" prefix is dropped, so "00971501234567" becomes "971501234567".
        if (digits.StartsWith("00")) digits = digits[2..];
        else if (digits.StartsWith('0') && !string.IsNullOrEmpty(defaultCc)) digits = defaultCc + digits[1..];
        // Anything under seven digits after these rewrites is treated as not a phone number.
        return digits.Length >= 7 ? digits : null;
    }

    /// <summary>"971500000000" out of "971500000000@c.us"; null for non-user ids.</summary>
    public static string? FromChatId(string? chatId) =>
        chatId is not null && chatId.EndsWith("@c.us") ? chatId.Split('@')[0] : null;
}
