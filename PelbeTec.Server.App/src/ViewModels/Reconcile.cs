/*
 * Brings bound row collections in line with fresh dashboard data in place, rather than replacing
 * them. Rows whose Id still appears are updated, unseen Ids are appended at the end, and rows
 * whose Id is gone are removed. Existing rows keep their positions, so the collection order can
 * differ from the data order.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using PelbeTec.Server.Core.Dashboard;

namespace PelbeTec.Server.App.ViewModels;

public static class Reconcile
{
    public static void Subjects(ObservableCollection<SubjectRowViewModel> col,
        IReadOnlyList<DashboardSubject> data)
    {
        // ToDictionary throws if the collection already holds two rows with the same Id.
        var existing = col.ToDictionary(r => r.Id);
        var seen = new HashSet<int>();
        foreach (var s in data)
        {
            seen.Add(s.Id);
            if (existing.TryGetValue(s.Id, out var row)) row.Update(s);
            else col.Add(new SubjectRowViewModel(s));
        }
        // Walking backwards keeps the remaining indices valid while rows are removed.
        for (var i = col.Count - 1; i >= 0; i--)
            if (!seen.Contains(col[i].Id)) col.RemoveAt(i);
    }

    public static void Candidates(ObservableCollection<CandidateRowViewModel> col,
        IEnumerable<DashboardCandidate> data)
    {
        var list = data.ToList();
        var existing = col.ToDictionary(r => r.Id);
        var seen = new HashSet<long>();
        foreach (var c in list)
        {
            seen.Add(c.Id);
            if (existing.TryGetValue(c.Id, out var row)) row.Update(c);
            else col.Add(new CandidateRowViewModel(c));
        }
        for (var i = col.Count - 1; i >= 0; i--)
            if (!seen.Contains(col[i].Id)) col.RemoveAt(i);
    }
}
