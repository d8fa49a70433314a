/*
 * Pairs a password mode with the label and hint text the dialog shows for it.
 */
using PelbeTec.Server.Core;

namespace PelbeTec.Server.App.ViewModels;

public sealed record PasswordModeItem(PasswordMode Mode, string Label, string Hint);
