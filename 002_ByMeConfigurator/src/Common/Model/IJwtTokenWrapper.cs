/*
 * Exposes read-only strings for a token's subject, preferred username, email and given and family
 * names.
 */
namespace ByMeConfigurator.Common.Model
{
    public interface IJwtTokenWrapper
    {
        string Subject { get; }
        string PreferredUsername { get; }
        string Email { get; }
        string GivenName { get; }
        string FamilyName { get; }
    }
}
