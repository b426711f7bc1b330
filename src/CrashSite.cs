using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using ValsaLor.Engine;

namespace ValsaLor;

/// <summary>
/// Plain-language caller of what just failed. The bare exception type of a
/// renderer fault is "an exception occurred in myself" and identifies nothing;
/// the first frame of our own code plus the thread is the smallest fact that
/// makes such a line actionable weeks later.
/// </summary>
internal static class CrashSite
{
    /// <summary>
    /// Counts faults let through by MayContinue for the whole process. It is never reset, so the
    /// cap of 25 covers the launcher's lifetime, not one session of the client.
    /// </summary>
    private static int kept;

    /// <summary>
    /// "InvalidOperationException in Client.OnLoad (ui thread, 32.0.1.7)".
    /// Uses the innermost exception so a call-site wrapper
    /// (TargetInvocationException and its kind) does not hide the real type,
    /// and walks the remote stack by hand because reflection on a foreign
    /// assembly may throw and this runs inside its own catch.
    /// </summary>
    internal static string Describe(Exception ex)
    {
        if (ex == null) return "unknown";
        try
        {
            var inner = ex;
            while (inner.InnerException != null) inner = inner.InnerException;
            // Prefers the innermost trace. The outer exception's trace is tried only when the
            // inner one holds no launcher frame.
            var frame = OwnFrame(inner) ?? OwnFrame(ex);
            var t = Thread.CurrentThread;
            // A named thread reports its name. Otherwise an STA thread reads as "ui thread" and
            // any other as, say, "thread 12".
            var where = t.Name ?? (t.GetApartmentState() != ApartmentState.STA
                                      ? "thread " + Environment.CurrentManagedThreadId : "ui thread");
            var emu = WinePlatform.Version;
            var hint = WinePlatform.EmulatorHint();
            // FirstFrame is the last resort and gives the full type name of any frame, launcher or
            // not; "?" means no frame had a type at all.
            return inner.GetType().Name + " in " + (frame ?? FirstFrame(inner) ?? "?") + " (" + where
                 + (emu != null ? ", " + emu : "") + (hint.Length > 0 ? ", " + hint : "") + ")";
        }
        catch (Exception) { return ex.GetType().Name; }
    }

    /// <summary>
    /// The kinds of dispatch failure that leave the message loop alive
    /// (GL.Viewport and friends outside a context): dropping the frame keeps
    /// the client running, which beats killing a healthy game. A cap stops
    /// a fault that fires every frame from grinding silently for ever.
    /// </summary>
    internal static bool MayContinue(Exception ex)
    {
        var inner = ex;
        while (inner.InnerException != null) inner = inner.InnerException;
        if (inner is OutOfMemoryException or InsufficientExecutionStackException
                   or StackOverflowException or AccessViolationException) return false;
        // The fatal kinds above never continue. Anything else continues for the first 25 calls;
        // the 26th and later return false.
        return Interlocked.Increment(ref kept) <= 25;
    }

    /// <summary>First frame whose method belongs to the launcher — skipping
    /// ourselves and the runtime's plumbing (wndproc, delegate, link-time).</summary>
    private static string? OwnFrame(Exception e)
    {
        foreach (var f in new StackTrace(e, false).GetFrames())
        {
            var m = f.GetMethod();
            var t = m?.DeclaringType;
            // An async method runs as MoveNext of a type named like "<LoadAsync>d__5"; the name
            // between the outer brackets is the method's own.
            var name = m?.Name == "MoveNext" && t?.Name.StartsWith('<') == true ? t.Name[1..t.Name.LastIndexOf('>')] : m?.Name;
            while (t?.DeclaringType != null && t.Name.Contains('<')) t = t.DeclaringType;
            // Ordinal prefix match on the namespace. CrashSite is excluded so the helper never
            // names itself as the culprit.
            if (t?.Namespace?.StartsWith("ValsaLor", StringComparison.Ordinal) == true
                && t != typeof(CrashSite))
                return t.Name + "." + Clean(name!);
        }
        return null;
    }

    /// <summary>Lambdas and async bodies carry mangled names like
    /// "<Attach>b__0_0"; "Attach (lambda)" reads as what it is.</summary>
    private static string Clean(string n)
        => n.StartsWith('<') && n.IndexOf('>') > 1 ? n[1..n.IndexOf('>')] + " (lambda)" : n;

    private static string? FirstFrame(Exception e)
    {
        foreach (var f in new StackTrace(e, false).GetFrames())
        {
            var m = f.GetMethod();
            if (m?.DeclaringType != null) return m.DeclaringType.FullName + "." + m.Name;
        }
        return null;
    }
}
