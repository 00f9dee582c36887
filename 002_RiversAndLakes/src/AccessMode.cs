namespace RiversAndLakes;

/// Which players may create plans.
internal enum AccessMode
{
    /// Any player may plan.
    Everyone = 0,

    /// Only admins may plan.
    AdminsOnly,

    /// Only whitelisted players may plan.
    Whitelist,
}
