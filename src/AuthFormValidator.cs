/// <summary>
/// Accepts a password of 8 to 128 characters with at least two of three kinds: letters, digits, and
/// anything else, spaces included; null or empty fails, so "abcdefgh" fails and "abcd123!" passes.
/// </summary>
public static class AuthFormValidator
{
    public static bool IsValidPassword(string password)
    {
        if (string.IsNullOrEmpty(password) || password.Length < 8 || password.Length > 128)
            return false;

        bool hasLetter = false;
        bool hasDigit = false;
        bool hasSymbol = false;
        foreach (char c in password)
        {
            if (char.IsLetter(c))
                hasLetter = true;
            else if (char.IsDigit(c))
                hasDigit = true;
            else
                hasSymbol = true;
        }

        int kinds = (hasLetter ? 1 : 0) + (hasDigit ? 1 : 0) + (hasSymbol ? 1 : 0);
        return kinds >= 2;
    }
}
