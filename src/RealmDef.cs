/*
 * Immutable description of a realm, displayed by its name in lists.
 */
namespace ValsaLor;

internal sealed record RealmDef(string Id, string Name, string Caption,
                                string Host, string StatusUrl, bool IsBeta)
{
    public override string ToString() => Name;
}
