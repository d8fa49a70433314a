/*
 * Wraps a library student as one table row, exposing its fields read-only and adding a selection
 * flag. Every change of IsSelected invokes the callback given at construction, so the owning list
 * can react to ticks without subscribing to each row's property events.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using PelbeTec.Server.Core.Library;
using PelbeTec.Shared;

namespace PelbeTec.Server.App.ViewModels;

/// <summary>Một hàng trong bảng thí sinh (gói <see cref="LibStudent"/> + cờ tích chọn).</summary>
public sealed partial class StudentRow : ObservableObject
{
    private readonly Action _onToggle;

    public LibStudent Model { get; }
    public int Id => Model.Id;
    public string Code => Model.Code;
    public string FullName => Model.FullName;
    public string? Group => Model.Group;
    public string? Birthday => Model.Birthday;
    public string? Gender => Model.Gender;

    [ObservableProperty] private bool _isSelected;

    public StudentRow(LibStudent model, Action onToggle)
    {
        Model = model;
        _onToggle = onToggle;
    }

    partial void OnIsSelectedChanged(bool value) => _onToggle();
}
