/*
 * Plans, performs and reverses the placement of files under a destination root. BuildPlan turns
 * requests into SortAction records with collision-free targets, Execute moves or copies each
 * planned file, and Undo reverses an executed list. Execute and Undo are static and return new
 * records made with with, leaving their input unchanged. Undo acts only on Copied and Moved
 * outcomes, so it expects Execute's results.
 */
namespace NAI.Core.Sorting;

public sealed class FileSorter
{
    private readonly string _root;
    private readonly string _template;

    public FileSorter(string destinationRoot, string template)
    {
        _root = destinationRoot;
        _template = template;
    }

    /// <summary>계획만 만든다. 충돌은 사전에 해소 — Execute의 덮어쓰기는 하지 않는다.</summary>
    public IReadOnlyList<SortAction> BuildPlan(IEnumerable<SortRequest> requests)
    {
        // Names already claimed earlier in this plan, compared case-insensitively, so two requests
        // that map to the same not-yet-existing name still get distinct targets.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var plan = new List<SortAction>();

        foreach (var req in requests)
        {
            var source = Path.GetFullPath(req.SourcePath);
            var rel = PathTemplateEngine.BuildRelative(_template, req.Tokens);
            var target = Path.GetFullPath(Path.Combine(_root, rel));

            // A file already at its computed location is skipped and claims no name.
            if (PathsEqual(source, target))
            {
                plan.Add(new SortAction { Source = source, Target = target, IsSkipped = true, Outcome = SortOutcome.Skipped });
                continue;
            }

            var resolved = ResolveCollision(target, used);
            used.Add(resolved);
            // WasCollision marks a renamed target, e.g. a.png resolved to a (2).png.
            plan.Add(new SortAction { Source = source, Target = resolved, WasCollision = !PathsEqual(resolved, target) });
        }

        return plan;
    }

    /// <summary>계획 실행. 실패한 항목은 오류 메시지와 함께 Failed로 기록한다.</summary>
    public static IReadOnlyList<SortAction> Execute(IEnumerable<SortAction> plan, SortMode mode)
    {
        var results = new List<SortAction>();
        foreach (var a in plan)
        {
            if (a.IsSkipped)
            {
                results.Add(a with { Outcome = SortOutcome.Skipped });
                continue;
            }
            try
            {
                var dir = Path.GetDirectoryName(a.Target);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // These two-argument overloads throw if the target exists, so a file that appeared
                // after planning fails instead of being overwritten; a failure affects only its
                // own entry.
                if (mode == SortMode.Move) File.Move(a.Source, a.Target);
                else File.Copy(a.Source, a.Target);
                results.Add(a with { Outcome = mode == SortMode.Move ? SortOutcome.Moved : SortOutcome.Copied });
            }
            catch (Exception ex)
            {
                results.Add(a with { Outcome = SortOutcome.Failed, Error = ex.Message });
            }
        }
        return results;
    }

    /// <summary>롤백. Copy는 타겟을 지우고, Move는 타겟을 원위치로 되돌린다.</summary>
    public static IReadOnlyList<SortAction> Undo(IEnumerable<SortAction> executed)
    {
        var results = new List<SortAction>();
        // The newest operations are undone first, so results come back in reverse input order.
        foreach (var a in executed.Reverse())
        {
            try
            {
                switch (a.Outcome)
                {
                    case SortOutcome.Copied:
                        if (File.Exists(a.Target)) File.Delete(a.Target);
                        break;
                    case SortOutcome.Moved:
                        var dir = Path.GetDirectoryName(a.Source);
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                        File.Move(a.Target, a.Source);
                        break;
                }
                results.Add(a with { Outcome = SortOutcome.Pending });
            }
            catch (Exception ex)
            {
                results.Add(a with { Outcome = SortOutcome.Failed, Error = ex.Message });
            }
        }
        return results;
    }

    private string ResolveCollision(string target, HashSet<string> used)
    {
        // A name is free only if no file is there now and no earlier entry in this plan claimed
        // it; otherwise numbering starts at 2 with no upper bound, e.g. a (2).png, then a (3).png.
        if (!File.Exists(target) && !used.Contains(target)) return target;

        var dir = Path.GetDirectoryName(target) ?? _root;
        var ext = Path.GetExtension(target);
        var stem = Path.GetFileNameWithoutExtension(target);
        for (int n = 2; ; n++)
        {
            var candidate = Path.Combine(dir, $"{stem} ({n}){ext}");
            if (!File.Exists(candidate) && !used.Contains(candidate)) return candidate;
        }
    }

    /// <summary>
    /// Uses the same case-insensitive ordinal rule as the used set and ignores a trailing
    /// separator.
    /// </summary>
    private static bool PathsEqual(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(a), Path.TrimEndingDirectorySeparator(b),
            StringComparison.OrdinalIgnoreCase);
}
