namespace PackageBank.Core;

// What uninstall has to do before it may remove anything: the fixtures that
// are set down again, and the ones whose copy stays because it cannot be
// returned.
public sealed record UninstallPlan(
    IReadOnlyList<LostFixture> SetDown,
    IReadOnlyList<LostFixture> Kept);
