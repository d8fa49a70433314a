using PelbeTec.Paper;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>一个分数段直方柱。</summary>
public sealed record ScoreBar(string Label, int Count, double BarHeight);
