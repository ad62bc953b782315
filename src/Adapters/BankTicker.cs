/*
 * A Unity component whose frame update drives the bank session and the fixture spots, both of
 * which are set through its static fields.
 */
using System;
using System.Collections.Generic;
using PackageBank.Core;
using UnityEngine;

namespace PackageBank.Adapters;

/// <summary>Ticks the session and the fixture spots every frame.</summary>
public sealed class BankTicker : MonoBehaviour
{
    const int MaxReportedFailures = 20;

    internal static BankSession? Session;
    internal static FixtureSpotsLive? Spots;
    internal static Action<string> Log = _ => { };
    static readonly HashSet<string> ReportedFailures = new();

    /// <summary>
    /// Il2CppInterop builds this managed wrapper from a native pointer.
    /// </summary>
    public BankTicker(nint pointer) : base(pointer) { }

    void Update()
    {
        // Each call has its own try, so a failing session still lets the spots tick.
        try { Session?.Update(); }
        catch (Exception ex) { ReportFailure(ex); }
        try { Spots?.Tick(); }
        catch (Exception ex) { ReportFailure(ex); }
    }

    static void ReportFailure(Exception ex)
    {
        if (ReportedFailures.Count >= MaxReportedFailures) return;
        // Failures are told apart by type and message; at most 20 distinct ones are logged, and
        // the 20th is followed by a notice that the limit was reached.
        if (!ReportedFailures.Add(ex.GetType().FullName + ": " + ex.Message)) return;
        Log($"update failed (each distinct failure reported once): {ex}");
        if (ReportedFailures.Count == MaxReportedFailures)
            Log($"{MaxReportedFailures} distinct update failures reported; further ones are not logged");
    }
}
