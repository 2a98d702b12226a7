// Stand-in for the Hugging Face sign-in service that gates the internal templates. A sign-in
// service is not rebuilt here: this plain stand-in keeps the gate in force, so no session is ever
// authorized and every access check refuses.
using System.Threading.Tasks;

namespace GUI
{
    /// <summary>Whether this session may see the internal templates: never, here.</summary>
    public static class HuggingFaceAccess
    {
        public sealed record AccessResult(bool Authorized, string Message);

        /// <summary>Always false: nobody is signed in.</summary>
        public static bool HasAuthorizedSession => false;

        /// <summary>The token as wired, trimmed.</summary>
        public static string ResolveToken(string input) => input?.Trim() ?? string.Empty;

        /// <summary>Always refuses.</summary>
        public static Task<AccessResult> ValidateRepositoryAccessAsync(string token, string repository) =>
            Task.FromResult(new AccessResult(false,
                $"Access to {repository} cannot be checked: the sign-in service is not available, so internal templates stay hidden."));
    }
}
