using CytaVex.Authorization;
using CytaVex.Domain;
using System;
using System.Threading.Tasks;

namespace CytaVex.Apps.MVVM.Helpers;

public static class LoginHelper
{
    /// <summary>
    /// Signs in through <see cref="LoginService.LoginAsync"/>; returns
    /// <see langword="null"/> when the login throws.
    /// </summary>
    public static async Task<LoginResult> GetLoginResultAsync(LoginService loginService, string usernameOrEmailAddress, string password, string tenancyName = null)
    {
        try
        {
            return await loginService.LoginAsync(usernameOrEmailAddress, password, isMultiTenancy: true);
        }
        catch (Exception ex)
        {
            // Log to a file so a swallowed login error can be diagnosed.
            try
            {
                string logPath = System.IO.Path.Combine(AppContext.BaseDirectory, "login_error.log");
                // Overwrites the file each time, so only the latest failure is kept.
                System.IO.File.WriteAllText(logPath,
                    $"[{DateTime.Now}] {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\nInner: {ex.InnerException?.Message}\n{ex.InnerException?.StackTrace}");
            }
            catch { /* ignore logging failure */ }
            // Callers get null for any thrown exception; the cause is only in the log file.
            return null;
        }
    }

    public static Task SetUserIntoSessionAsync(LoginResult loginResult)
    {
        // A null User clears tenant, user id and current user together instead of throwing.
        AppSession.TenantId = loginResult.User?.TenantId;
        AppSession.UserId = loginResult.User?.Id;
        AppSession.CurrentUser = loginResult.User;
        return Task.CompletedTask;
    }
}
