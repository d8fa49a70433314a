namespace PelbeTec.Server.Core.Scoring;

public enum DifficultyBand
{
    VeryEasy, Easy, Medium, Hard, VeryHard,

    // The name the server app's reports use for the same value.
    Moderate = Medium
}

public enum DiscriminationBand
{
    Negative, VeryLow, Low, Moderate, Good, VeryGood,

    // The names the server app's reports use for the same values.
    Marginal = Low, Reasonable = Moderate, Excellent = VeryGood
}

public enum ItemQuality
{
    Excellent, Good, Acceptable, Review, Poor,

    // The names the server app's reports use for the same values.
    Normal = Excellent, Neutral = Acceptable
}

public sealed record ReliabilityResult(double? Alpha, double?[] AlphaIfDeleted, double TotalMean, double TotalSd);
