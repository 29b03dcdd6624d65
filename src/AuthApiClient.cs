using System;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Field names are the JSON keys the auth server expects, so renaming a field changes the wire
/// format.
/// </summary>
[Serializable]
public sealed class EmailRequest
{
    public string email;
}

[Serializable]
public sealed class LoginRequest
{
    public string login;
    public string password;
}

[Serializable]
public sealed class RegisterRequest
{
    public string username;
    public string password;
    public string email;
    public string nickname;
    public string code;
}

[Serializable]
public sealed class ResetPasswordRequest
{
    public string email;
    public string code;
    public string newPassword;
}

[Serializable]
public sealed class ErrorResponse
{
    public string error;
}

/// <summary>
/// Also stored locally as the saved session; RestoreSession refreshes its profile fields while
/// keeping the token.
/// </summary>
[Serializable]
public sealed class LoginResponse
{
    public string token;
    public long userId;
    public string username;
    public string email;
    public string nickname;
    public string appearance;
}
