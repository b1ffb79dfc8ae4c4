// Stand-in for the Supabase sign-in (Gotrue) client: accounts are kept in memory, and errors carry
// the same error codes in their messages that the Login page looks for.
using System.Collections.Concurrent;

namespace Supabase.Gotrue;

public class Auth
{
    private readonly ConcurrentDictionary<string, string> _passwords = new(StringComparer.OrdinalIgnoreCase);

    public Task<Session?> SignUp(string email, string password)
    {
        if (password.Length < 6)
            throw new InvalidOperationException("weak_password: Password should be at least 6 characters");
        if (!_passwords.TryAdd(email.Trim(), password))
            throw new InvalidOperationException("User already registered");
        return Task.FromResult<Session?>(NewSession());
    }

    public Task<Session?> SignIn(string email, string password)
    {
        if (!_passwords.TryGetValue(email.Trim(), out var stored) || stored != password)
            throw new InvalidOperationException("invalid_credentials: Invalid login credentials");
        return Task.FromResult<Session?>(NewSession());
    }

    /// <summary>
    /// No mail is sent; the call succeeds whether or not the address has an account.
    /// </summary>
    public Task<bool> ResetPasswordForEmail(string email) => Task.FromResult(true);

    private static Session NewSession() => new()
    {
        User = new User { Identities = { new UserIdentity() } }
    };
}

public class Session
{
    public User? User { get; set; }
}

public class User
{
    public List<UserIdentity> Identities { get; set; } = new();
}

public class UserIdentity
{
}
