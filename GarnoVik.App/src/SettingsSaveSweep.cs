using System;
using System.Collections.Generic;

namespace GarnoVik.App {
  /// <summary>Verdict logic for the 全部保存 'save-all' button on the Settings
  /// page: runs every settings section in order, collects one verdict per
  /// section and builds a status line from the result.
  ///
  /// - A section whose required permission is missing is Skipped with a
  ///   reason, so the operator sees why it was not saved.
  /// - A section that throws is captured as <see cref="Code.Failed"/> and the
  ///   sweep keeps going, so one broken section never hides the others.</summary>
  internal static class SettingsSaveSweep {
    /// <summary>Outcome per section: <see cref="Code.Saved"/> when the save
    /// landed, <see cref="Code.Skipped"/> when the section was not saved this
    /// round, <see cref="Code.Failed"/> when the save threw or was rejected.
    /// Skipped and Failed may carry a human-readable reason.</summary>
    internal enum Code { Saved, Skipped, Failed }

    /// <summary>A single section verdict. <see cref="Message"/> is never
    /// null; it carries the reason for Skipped and Failed.</summary>
    internal struct Outcome {
      internal readonly Code Code;
      internal readonly string Message;
      internal Outcome(Code code, string message) {
        Code = code;
        // Normalising null to "" here lets RunAll and SummaryText test Message.Length without a
        // null check.
        Message = message ?? "";
      }
    }

    /// <summary>One section's name plus the reason attached to it.</summary>
    internal sealed class Entry {
      internal readonly string Name;
      internal readonly string Reason;
      internal Entry(string name, string reason) {
        // Name and Reason are never null, so JoinEntries can read Reason.Length directly.
        Name = name ?? "";
        Reason = reason ?? "";
      }
    }

    /// <summary>Section input: the name used in the status line, the
    /// permission point required to save it (empty means none), and the
    /// closure that performs the save.</summary>
    internal sealed class Section {
      internal readonly string Name;
      internal readonly string Permission;
      internal readonly Func<Outcome> Run;
      internal Section(string name, string permission, Func<Outcome> run) {
        // Permission is normalised to "", and an empty Permission means no permission check in
        // RunAll.
        Name = name ?? "";
        Permission = permission ?? "";
        Run = run;
      }
    }

    /// <summary>Aggregate shape: ordered lists of the sections reported
    /// <see cref="Code.Saved"/>, <see cref="Code.Skipped"/> and
    /// <see cref="Code.Failed"/>.</summary>
    internal sealed class Tally {
      internal readonly List<string> Saved = new List<string>();
      internal readonly List<Entry> Skipped = new List<Entry>();
      internal readonly List<Entry> Failed = new List<Entry>();
      /// <summary>
      /// Attempted counts only sections that reached a verdict. Null sections and sections without
      /// a closure are never counted, so a list of only such sections reads as "nothing to save".
      /// </summary>
      internal int Attempted { get { return Saved.Count + Skipped.Count + Failed.Count; } }
    }

    /// <summary>Runs every section in order and aggregates the verdicts.
    /// Null sections and sections without a closure are ignored. A section
    /// with a non-empty Permission that hasPermission does not grant (or when
    /// hasPermission is null) is Skipped with reason "没有这一区的修改权限"
    /// and its closure is never called. A closure that throws is recorded as
    /// Failed with the exception's message; a Failed verdict without a
    /// message gets "保存失败".</summary>
    internal static Tally RunAll(IList<Section> sections, Func<string, bool> hasPermission) {
      Tally tally = new Tally();
      if (sections == null) return tally;
      foreach (Section s in sections) {
        if (s == null || s.Run == null) continue;
        // The permission check comes before the closure runs, so a section without permission
        // never touches its controls or the API. A null hasPermission denies every section that
        // names a permission.
        if (s.Permission.Length > 0 && (hasPermission == null || !hasPermission(s.Permission))) {
          tally.Skipped.Add(new Entry(s.Name, "没有这一区的修改权限"));
          continue;
        }
        Outcome o;
        // Catching every exception keeps the sweep going, so later sections still get their
        // verdict.
        try { o = s.Run(); } catch (Exception ex) { o = new Outcome(Code.Failed, ex.Message); }
        if (o.Code == Code.Saved)       tally.Saved.Add(s.Name);
        else if (o.Code == Code.Skipped) tally.Skipped.Add(new Entry(s.Name, o.Message));
        else                            tally.Failed.Add(new Entry(s.Name, o.Message.Length > 0 ? o.Message : "保存失败"));
      }
      return tally;
    }

    /// <summary>Status-line text for the sweep. An empty tally returns
    /// "没有需要保存的改动". Otherwise each non-empty class contributes one
    /// phrase, joined with '；'; when more than one phrase is present the
    /// text ends in '。'.</summary>
    internal static string SummaryText(Tally tally) {
      // A null tally is treated the same as an empty one.
      if (tally == null || tally.Attempted == 0) return "没有需要保存的改动";
      var parts = new List<string>();
      if (tally.Saved.Count > 0)
        parts.Add("已保存 " + tally.Saved.Count + " 项（" +
                  string.Join("、", tally.Saved.ToArray()) + "）");
      // Failed is listed before Skipped, whatever order the sections ran in. For example, 2 saved
      // and 1 skipped gives two phrases joined by '；' and ending in '。'. A single phrase gets no
      // final '。'.
      if (tally.Failed.Count > 0)
        parts.Add("没存上 " + tally.Failed.Count + " 项：" + JoinEntries(tally.Failed, false));
      if (tally.Skipped.Count > 0)
        parts.Add("跳过 " + tally.Skipped.Count + " 项：" + JoinEntries(tally.Skipped, true));
      string joined = string.Join("；", parts.ToArray());
      return parts.Count <= 1 ? joined : joined + "。";
    }

    /// <summary>Joins entries for the status line: name plus the reason in
    /// parentheses when paren is set, otherwise name followed by "：reason".
    /// Entries without a reason show only the name.</summary>
    private static string JoinEntries(List<Entry> items, bool paren) {
      var bits = new List<string>();
      foreach (Entry e in items) {
        // Failed entries always carry a reason, because RunAll fills in "保存失败". Only Skipped
        // entries can show a bare name.
        if (e.Reason.Length == 0) bits.Add(e.Name);
        else bits.Add(paren ? e.Name + "（" + e.Reason + "）" : e.Name + "：" + e.Reason);
      }
      // Entries are joined with the same '；' used between phrases.
      return string.Join("；", bits.ToArray());
    }
  }
}
