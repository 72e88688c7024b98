/*
 * Immutable records: a location with an online flag, and a positioned, sized node carrying text
 * and style values with defaults.
 */
namespace Bratadex.Design;

public sealed record Location(
    string Id,
    string Name,
    string Country,
    bool Online);

public sealed record Node(
    string Kind,
    float X,
    float Y,
    float W,
    float H,
    string Text = "",
    string Fill = "",
    string Ink = "",
    float Size = 14f,
    string Id = "",
    bool Enabled = true,
    bool Bold = false,
    string Align = "left");
