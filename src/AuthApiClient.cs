/*
 * Wraps an HTTP authentication API for a Unity client. Serializable request and response classes
 * are turned to and from JSON by JsonUtility, which matches public field names to JSON keys. Each
 * public method picks a verb, a path, an optional body and an optional bearer token, then hands
 * them to the one private SendAsync. SendAsync runs a UnityWebRequest and folds the outcome into
 * an ApiResponse<T> holding a value, or an error text and status code. The client keeps no session
 * state: callers pass the token on every authenticated call.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// JsonUtility reads and writes public fields by name, so renaming any field in these classes
/// changes the JSON key sent or expected.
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
/// Used for login, register and /auth/me replies. Keys missing from a reply leave their field at
/// its default, null or 0.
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

[Serializable]
public sealed class MessageResponse
{
    public string message;
}

[Serializable]
public sealed class UsernameAvailabilityResponse
{
    public bool available;
    public string message;
}

/// <summary>
/// Only Ok sets Success, so a Fail result always has Success false and Value at its default.
/// </summary>
public sealed class ApiResponse<T>
{
    public bool Success { get; private set; }
    public T Value { get; private set; }
    public string Error { get; private set; }
    /// <summary>
    /// The HTTP status of a failed call; 0 when the server was not reached.
    /// </summary>
    public long StatusCode { get; private set; }

    /// <summary>
    /// The value is whatever JsonUtility parsed, so its fields may still be null.
    /// </summary>
    public static ApiResponse<T> Ok(T value)
    {
        return new ApiResponse<T> { Success = true, Value = value };
    }

    /// <summary>
    /// UILogin shows this error text to the user as it is, and tests the status code for 401.
    /// </summary>
    public static ApiResponse<T> Fail(string error, long statusCode = 0)
    {
        return new ApiResponse<T> { Error = error, StatusCode = statusCode };
    }
}

public sealed class AuthApiClient
{
    private const string BaseUrl = "https://api.studio.example";

    public Task<ApiResponse<LoginResponse>> LoginAsync(string login, string password)
    {
        return SendAsync<LoginResponse>("POST", "/auth/login", new LoginRequest { login = login, password = password });
    }

    public Task<ApiResponse<LoginResponse>> GetCurrentUserAsync(string token)
    {
        return SendAsync<LoginResponse>("GET", "/auth/me", null, token);
    }

    public Task<ApiResponse<MessageResponse>> LogoutAsync(string token)
    {
        return SendAsync<MessageResponse>("POST", "/auth/logout", null, token);
    }

    public Task<ApiResponse<MessageResponse>> SendRegisterCodeAsync(string email)
    {
        return SendAsync<MessageResponse>("POST", "/auth/register/code", new EmailRequest { email = email });
    }

    public Task<ApiResponse<UsernameAvailabilityResponse>> GetUsernameAvailabilityAsync(string username)
    {
        // Escaping keeps the username from breaking the query string, for example "a b&c" is sent
        // as "a%20b%26c".
        return SendAsync<UsernameAvailabilityResponse>("GET",
            "/auth/username-available?username=" + Uri.EscapeDataString(username), null);
    }

    public Task<ApiResponse<LoginResponse>> RegisterAsync(string username, string password, string email,
        string nickname, string code)
    {
        var body = new RegisterRequest
        {
            username = username,
            password = password,
            email = email,
            nickname = nickname,
            code = code
        };
        return SendAsync<LoginResponse>("POST", "/auth/register", body);
    }

    public Task<ApiResponse<MessageResponse>> SendResetCodeAsync(string email)
    {
        return SendAsync<MessageResponse>("POST", "/auth/password-reset/code", new EmailRequest { email = email });
    }

    public Task<ApiResponse<MessageResponse>> ResetPasswordAsync(string email, string code, string newPassword)
    {
        var body = new ResetPasswordRequest { email = email, code = code, newPassword = newPassword };
        return SendAsync<MessageResponse>("POST", "/auth/password-reset", body);
    }

    /// <summary>
    /// Sends one request with a 20-second timeout and a buffered download. An HTTP error does not
    /// throw: it comes back as a Fail result.
    /// </summary>
    private static async Task<ApiResponse<T>> SendAsync<T>(string method, string path, object body, string token = null)
    {
        using UnityWebRequest request = new UnityWebRequest(BaseUrl + path, method)
        {
            downloadHandler = new DownloadHandlerBuffer(),
            timeout = 20
        };
        // With no body there is no upload handler and no Content-Type header. The GET calls and
        // the token-only POSTs go out this way.
        if (body != null)
        {
            request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonUtility.ToJson(body)));
            request.SetRequestHeader("Content-Type", "application/json");
        }
        if (token != null)
            request.SetRequestHeader("Authorization", "Bearer " + token);
        // Turns the operation's completed event into an awaitable Task. When awaited from the main
        // thread, Unity's synchronization context resumes the rest of this method there.
        var completion = new TaskCompletionSource<bool>();
        request.SendWebRequest().completed += _ => completion.TrySetResult(true);
        await completion.Task;

        if (request.result == UnityWebRequest.Result.Success)
            return ApiResponse<T>.Ok(JsonUtility.FromJson<T>(request.downloadHandler.text));

        // The server was not reached, so status 0 and a fixed localized message are returned
        // instead of anything the server sent.
        if (request.result == UnityWebRequest.Result.ConnectionError)
            return ApiResponse<T>.Fail("网络连接失败，请检查网络后重试", 0);

        // Any other failure, such as an HTTP error status, is read as a server body of the form
        // {"error": ...}. A blank body skips parsing.
        ErrorResponse error = string.IsNullOrWhiteSpace(request.downloadHandler.text)
            ? null
            : JsonUtility.FromJson<ErrorResponse>(request.downloadHandler.text);
        // A 401 with {"error":"expired"} gives Fail("expired", 401). A 500 with an empty body
        // falls back to UnityWebRequest's own error text with status 500.
        return ApiResponse<T>.Fail(
            error != null && !string.IsNullOrWhiteSpace(error.error) ? error.error : request.error,
            request.responseCode);
    }
}
