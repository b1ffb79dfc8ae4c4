// Stand-in for the Supabase client library, which no package registry here serves. The sign-in
// service is not rebuilt: accounts live in memory for the running program, and only the members
// that the app calls exist.
using Supabase.Gotrue;

namespace Supabase;

public class Client
{
    public Auth Auth { get; } = new();
}
