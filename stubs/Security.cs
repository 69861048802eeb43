// Stand-in for the CMS host's security API (EPiServer.Security, EPiServer.Security.Internal) and
// identity settings (EPiServer.DalnonixIdentity): the current principal, virtual roles and the
// synchronized applications list, kept in memory.
using System.Diagnostics.CodeAnalysis;
using System.Security.Claims;

namespace EPiServer.Security
{
    public interface IPrincipalAccessor
    {
        ClaimsPrincipal Principal { get; set; }
    }

    /// <summary>Holds the principal of the current scope.</summary>
    public class PrincipalAccessor : IPrincipalAccessor
    {
        public ClaimsPrincipal Principal { get; set; } = new(new ClaimsIdentity());
    }

    public abstract class VirtualRoleProviderBase
    {
        public abstract bool IsInVirtualRole(ClaimsPrincipal principal, object? context);
    }

    public interface IVirtualRoleRepository
    {
        bool TryGetRole(string roleName, [NotNullWhen(true)] out VirtualRoleProviderBase? role);
    }

    public class VirtualRoleRepository : IVirtualRoleRepository
    {
        private readonly Dictionary<string, VirtualRoleProviderBase> _roles = new(StringComparer.OrdinalIgnoreCase);

        public void Register(string roleName, VirtualRoleProviderBase role) => _roles[roleName] = role;

        public bool TryGetRole(string roleName, [NotNullWhen(true)] out VirtualRoleProviderBase? role) => _roles.TryGetValue(roleName, out role);
    }
}

namespace EPiServer.Security.Internal
{
    public interface ISynchronizedApplicationsRepository
    {
        Task SynchronizeAsync(string applicationName);
        Task<IEnumerable<string>> FindApplicationsAsync(string partOfName);
    }

    /// <summary>The applications that have signed in, searched by a SQL-like pattern with % wildcards.</summary>
    public class SynchronizedApplicationsRepository : ISynchronizedApplicationsRepository
    {
        private readonly SortedSet<string> _names = new(StringComparer.OrdinalIgnoreCase);

        public Task SynchronizeAsync(string applicationName)
        {
            lock (_names) _names.Add(applicationName);
            return Task.CompletedTask;
        }

        public Task<IEnumerable<string>> FindApplicationsAsync(string partOfName)
        {
            // Only % at either end is trimmed, and the rest is matched as a case-insensitive
            // substring, so a % or _ inside the pattern counts as a plain character, where SQL
            // LIKE would take it as a wildcard; a null pattern becomes "" and so matches every
            // name.
            var part = partOfName?.Trim('%') ?? "";
            lock (_names) return Task.FromResult<IEnumerable<string>>(_names.Where(n => n.Contains(part, StringComparison.OrdinalIgnoreCase)).ToList());
        }
    }
}

namespace EPiServer.DalnonixIdentity
{
    public class DalnonixIdentityOptions
    {
        public string Authority { get; set; } = "";
        public string? InstanceId { get; set; }
    }
}
