/*
 * Tools the image editor can switch between.
 */
namespace PrintScreen;

internal enum EditorTool
{
    Pen,
    Highlighter,
    Line,
    Arrow,
    Rectangle,
    Ellipse,
    Text,
    Callout,
    InsertImage,
    Crop,
    Pixelate,
    Blur
}
