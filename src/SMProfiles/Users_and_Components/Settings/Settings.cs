// The user-settings namespace that SystemProfiler imports; UserSettings itself sits in SMProfiles
// and nothing it needs is missing from this namespace.
namespace SMProfiles.Users_and_Components.Settings
{
}
