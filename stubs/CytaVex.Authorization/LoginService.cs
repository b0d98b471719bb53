// Stand-in for the suite's sign-in service, which cannot be had here. It knows only the users its
// host hands it and answers Successful or UserNameOrPasswordIsWrong; it holds no account of its own.
using CytaVex.Entities;

namespace CytaVex.Authorization;

public enum LoginStatus
{
    Successful,
    UserNameOrPasswordIsWrong,
}

public class LoginResult(LoginStatus status, User? user)
{
    public LoginStatus Status { get; } = status;

    /// <summary>The signed-in user; null unless Successful.</summary>
    public User? User { get; } = user;
}

public class LoginService(params (User User, string Password)[] users)
{
    public Task<LoginResult> LoginAsync(string userNameOrEmailAddress, string password, bool isMultiTenancy)
    {
        foreach (var (user, userPassword) in users)
        {
            if (string.Equals(user.UserName, userNameOrEmailAddress, StringComparison.OrdinalIgnoreCase)
                && string.Equals(userPassword, password, StringComparison.Ordinal))
                return Task.FromResult(new LoginResult(LoginStatus.Successful, user));
        }
        return Task.FromResult(new LoginResult(LoginStatus.UserNameOrPasswordIsWrong, null));
    }
}
