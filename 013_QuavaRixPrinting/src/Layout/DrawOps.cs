/*
 * Immutable drawing operations deriving from DrawOp, each holding a box or endpoints plus paint
 * values; nullable Fill and Stroke let a shape carry either, both or neither.
 */
using System.Collections.Generic;
using QuavaRix.Printing.Layout;

namespace QuavaRix.Printing.Layout;

public sealed record RectOp(
    double X, double Y, double W, double H,
    Rgba? Fill,
    Rgba? Stroke,
    double StrokeWidth,
    double Radius) : DrawOp;

public sealed record GradientOp(
    double X, double Y, double W, double H,
    IReadOnlyList<Rgba> Colors,
    double X0, double Y0, double X1, double Y1) : DrawOp;

public sealed record EllipseOp(
    double X, double Y, double W, double H,
    Rgba? Fill,
    Rgba? Stroke,
    double StrokeWidth) : DrawOp;

public sealed record LineOp(
    double X1, double Y1, double X2, double Y2,
    Rgba Color,
    double Width) : DrawOp;

/// <summary>
/// Record equality compares Data by array reference, not by contents.
/// </summary>
public sealed record ImageOp(
    double X, double Y, double W, double H,
    byte[] Data) : DrawOp;
