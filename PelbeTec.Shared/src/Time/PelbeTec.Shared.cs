/*
 * Defines three immutable data records, each in its own namespace: timing settings for a subject,
 * a manifest of assets to prefetch for a subject, and a summary of an offline answer set for one
 * candidate's attempt at a subject. Each constructor copies its arguments into init-only
 * properties with no validation or derived values, and each Deconstruct returns the same values in
 * constructor order. Because they are records, equality and hashing compare every property by
 * value, and `with` expressions can copy one with a few properties changed.
 */
namespace PelbeTec.Shared.Time
{
    public sealed record SubjectTimeInfo : System.IEquatable<SubjectTimeInfo>
    {
        /// <summary>
        /// Only Mode and DurationSec are required; omitted schedule bounds stay null and
        /// ExtraSeconds stays 0, so `new SubjectTimeInfo(mode, 3600)` has no schedule window and no
        /// extra time.
        /// </summary>
        public SubjectTimeInfo(TimeMode Mode, int DurationSec, global::System.Nullable<global::System.DateTime> ScheduledStartUtc = default, global::System.Nullable<global::System.DateTime> ScheduledEndUtc = default, int ExtraSeconds = 0)
        {
            this.Mode = Mode;
            this.DurationSec = DurationSec;
            this.ScheduledStartUtc = ScheduledStartUtc;
            this.ScheduledEndUtc = ScheduledEndUtc;
            this.ExtraSeconds = ExtraSeconds;
        }
        public TimeMode Mode { get; init; }
        public int DurationSec { get; init; }
        /// <summary>
        /// Nothing here converts or checks DateTime.Kind, so the UTC in the name depends on
        /// callers.
        /// </summary>
        public global::System.Nullable<global::System.DateTime> ScheduledStartUtc { get; init; }
        public global::System.Nullable<global::System.DateTime> ScheduledEndUtc { get; init; }
        public int ExtraSeconds { get; init; }

        /// <summary>
        /// Positional order matches the constructor, so `var (mode, dur, start, end, extra) =
        /// info;` yields the values in the order they were passed in.
        /// </summary>
        public void Deconstruct(out TimeMode Mode, out int DurationSec, out global::System.Nullable<global::System.DateTime> ScheduledStartUtc, out global::System.Nullable<global::System.DateTime> ScheduledEndUtc, out int ExtraSeconds)
        {
            Mode = this.Mode;
            DurationSec = this.DurationSec;
            ScheduledStartUtc = this.ScheduledStartUtc;
            ScheduledEndUtc = this.ScheduledEndUtc;
            ExtraSeconds = this.ExtraSeconds;
        }
    }
}

namespace PelbeTec.Shared.Prefetch
{
    public sealed record AssetEntry : System.IEquatable<AssetEntry>
    {
        /// <summary>
        /// Stores the name, byte size, SHA-256 text and tier as given; the hash string is not
        /// checked for format or case.
        /// </summary>
        public AssetEntry(string Name, long Size, string Sha256, AssetTier Tier)
        {
            this.Name = Name;
            this.Size = Size;
            this.Sha256 = Sha256;
            this.Tier = Tier;
        }
        public string Name { get; init; }
        public long Size { get; init; }
        public string Sha256 { get; init; }
        public AssetTier Tier { get; init; }

        public void Deconstruct(out string Name, out long Size, out string Sha256, out AssetTier Tier)
        {
            Name = this.Name;
            Size = this.Size;
            Sha256 = this.Sha256;
            Tier = this.Tier;
        }
    }

    public sealed record SubjectAssetManifest : System.IEquatable<SubjectAssetManifest>
    {
        /// <summary>
        /// TotalBytes is taken as given and is not summed from Files, so it can disagree with the
        /// entries' sizes if a caller passes a different number.
        /// </summary>
        public SubjectAssetManifest(int SubjectId, string Version, global::System.Collections.Generic.IReadOnlyList<AssetEntry> Files, long TotalBytes)
        {
            this.SubjectId = SubjectId;
            this.Version = Version;
            this.Files = Files;
            this.TotalBytes = TotalBytes;
        }
        public int SubjectId { get; init; }
        public string Version { get; init; }
        /// <summary>
        /// Record equality compares this list with the list's own Equals, which for List&lt;T&gt;
        /// and arrays means the same instance, so two manifests holding equal but separate lists
        /// are not equal.
        /// </summary>
        public global::System.Collections.Generic.IReadOnlyList<AssetEntry> Files { get; init; }
        public long TotalBytes { get; init; }

        public void Deconstruct(out int SubjectId, out string Version, out global::System.Collections.Generic.IReadOnlyList<AssetEntry> Files, out long TotalBytes)
        {
            SubjectId = this.SubjectId;
            Version = this.Version;
            Files = this.Files;
            TotalBytes = this.TotalBytes;
        }
    }
}

namespace PelbeTec.Shared.Offline
{
    public sealed record OfflineManifest : System.IEquatable<OfflineManifest>
    {
        /// <summary>
        /// All nine values are stored exactly as passed; CreatedUtcTicks stays a raw long, and
        /// turning it back into a time is up to the reader.
        /// </summary>
        public OfflineManifest(int Version, long CandidateId, int SubjectId, int Attempt, string Sbd, string CandidateName, string SubjectTitle, long CreatedUtcTicks, int AnswerCount)
        {
            this.Version = Version;
            this.CandidateId = CandidateId;
            this.SubjectId = SubjectId;
            this.Attempt = Attempt;
            this.Sbd = Sbd;
            this.CandidateName = CandidateName;
            this.SubjectTitle = SubjectTitle;
            this.CreatedUtcTicks = CreatedUtcTicks;
            this.AnswerCount = AnswerCount;
        }
        public int Version { get; init; }
        public long CandidateId { get; init; }
        public int SubjectId { get; init; }
        public int Attempt { get; init; }
        public string Sbd { get; init; }
        public string CandidateName { get; init; }
        public string SubjectTitle { get; init; }
        public long CreatedUtcTicks { get; init; }
        public int AnswerCount { get; init; }

        /// <summary>
        /// The out parameters follow constructor order, so positional patterns must list all nine
        /// values in that order.
        /// </summary>
        public void Deconstruct(out int Version, out long CandidateId, out int SubjectId, out int Attempt, out string Sbd, out string CandidateName, out string SubjectTitle, out long CreatedUtcTicks, out int AnswerCount)
        {
            Version = this.Version;
            CandidateId = this.CandidateId;
            SubjectId = this.SubjectId;
            Attempt = this.Attempt;
            Sbd = this.Sbd;
            CandidateName = this.CandidateName;
            SubjectTitle = this.SubjectTitle;
            CreatedUtcTicks = this.CreatedUtcTicks;
            AnswerCount = this.AnswerCount;
        }
    }
}
