/*
 * Builds a calculator keypad from a static table and edits a text expression at the caret until it
 * is evaluated. The constructor creates one button per table row, and every button routes through
 * OnKey, which turns its Tag token into a clear, backspace, evaluate or insert action. Insert and
 * Backspace splice the display text around a clamped caret and then move the caret past the edit.
 * Compute and the Enter key both pass the whole display text to the shared evaluator, whose degree
 * mode the toggle sets, and replace the text with the formatted result.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using PelbeTec.Shared;
using Avalonia.Controls;

namespace PelbeTec.Client.App.Views;

/// Scientific calculator tool window. Keeps a current-expression display; scientific buttons
/// insert their tokens at the caret. Numeric evaluation uses <see cref="ExpressionEvaluator"/>.
public partial class CalculatorWindow : Window {
    private readonly ExpressionEvaluator _eval = new();

    /// <summary>
    /// Each row is a button label, the token it inserts or the command it triggers, and a style
    /// class; an empty role means the button gets only the "key" class.
    /// </summary>
    private static readonly (string Label, string Token, string Role)[] KeyDefs = {
        ("sin", "sin(", "fn"), ("cos", "cos(", "fn"), ("tan", "tan(", "fn"), ("(", "(", "fn"), (")", ")", "fn"),
        ("sin⁻¹", "asin(", "fn"), ("cos⁻¹", "acos(", "fn"), ("tan⁻¹", "atan(", "fn"), ("xʸ", "^", "fn"), ("√", "sqrt(", "fn"),
        ("ln", "ln(", "fn"), ("log", "log(", "fn"), ("π", "π", "fn"), ("e", "e", "fn"), ("n!", "!", "fn"),
        ("7", "7", ""), ("8", "8", ""), ("9", "9", ""), ("÷", "÷", "op"), ("⌫", "DEL", "op"),
        ("4", "4", ""), ("5", "5", ""), ("6", "6", ""), ("×", "×", "op"), ("C", "C", "op"),
        ("1", "1", ""), ("2", "2", ""), ("3", "3", ""), ("−", "−", "op"), ("%", "%", "op"),
        ("0", "0", ""), (".", ".", ""), ("(-)", "-", "op"), ("+", "+", "op"), ("=", "=", "eq"),
    };

    public CalculatorWindow() {
        InitializeComponent();
        foreach (var (label, token, role) in KeyDefs) {
            var b = new Button { Content = label, Tag = token };
            b.Classes.Add("key");
            if (role.Length > 0) b.Classes.Add(role);
            b.Click += OnKey;
            Keys.Items.Add(b);
        }
    }

    private void OnDegToggle(object? sender, RoutedEventArgs e) {
        _eval.UseDegrees = DegToggle.IsChecked ?? false;
        DegToggle.Content = _eval.UseDegrees ? "DEG" : "RAD";
    }

    private void OnKey(object? sender, RoutedEventArgs e) {
        // A button with no Tag gives an empty token, which falls to Insert and leaves the text
        // unchanged.
        var token = (string?)((Button)sender!).Tag ?? "";
        switch (token) {
            case "C": Disp.Text = ""; Status.Text = ""; break;
            case "DEL": Backspace(); break;
            case "=": Compute(); break;
            default: Insert(token); break;
        }
        // Focus returns to the display after each click so that the caret stays usable for the
        // next edit.
        Disp.Focus();
    }

    private void Insert(string token) {
        Status.Text = "";
        var text = Disp.Text ?? "";
        // The caret can fall outside the text after the text changes, so it is clamped before
        // slicing.
        var caret = Math.Clamp(Disp.CaretIndex, 0, text.Length);
        Disp.Text = text[..caret] + token + text[caret..];
        Disp.CaretIndex = caret + token.Length;
    }

    private void Backspace() {
        var text = Disp.Text ?? "";
        var caret = Math.Clamp(Disp.CaretIndex, 0, text.Length);
        // At the start of the text there is nothing before the caret to delete.
        if (caret == 0) return;
        Disp.Text = text.Remove(caret - 1, 1);
        Disp.CaretIndex = caret - 1;
    }

    private void Compute() {
        var expr = Disp.Text ?? "";
        if (string.IsNullOrWhiteSpace(expr)) return;
        try {
            var value = _eval.Evaluate(expr);
            // NaN or infinite results, such as 1÷0, are reported in the status line and the
            // expression is kept.
            if (double.IsNaN(value) || double.IsInfinity(value)) { Status.Text = Loc.T("cli.unknown"); return; }
            Status.Text = "";
            // The format shows up to ten decimals and drops trailing zeros: 1/3 gives
            // "0.3333333333", and 4.0 gives "4".
            Disp.Text = value.ToString("0.##########", CultureInfo.InvariantCulture);
            Disp.CaretIndex = Disp.Text.Length;
        } catch {
            Status.Text = Loc.T("cli.expression_error");
        }
    }

    private void OnDispKeyDown(object? sender, KeyEventArgs e) {
        if (e.Key == Key.Enter) { Compute(); e.Handled = true; }
    }
}
