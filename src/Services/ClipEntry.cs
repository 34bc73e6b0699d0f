/*
 * Holds one clipboard history record; which fields carry its data depends on Kind, which ClipKind
 * names.
 */
using System;
using System.Windows.Media.Imaging;

namespace NestDock.Services;

/// <summary>What a clipboard record holds: text (code included, see IsCode) or an image.</summary>
public enum ClipKind { Text, Image }

/// <summary>One clipboard record; each <see cref="ClipKind"/> keeps its data in its own fields.</summary>
public sealed class ClipEntry
{
    public ClipKind Kind { get; init; }
    /// <summary>
    /// Set to local time when the record is created and can be reassigned afterwards.
    /// </summary>
    public DateTime Time { get; set; } = DateTime.Now;
    public string Hash { get; init; } = "";

    public string Text { get; init; } = "";   // Text / Code
    public BitmapSource? Thumb { get; init; } // Image; display only
    public int Width { get; init; }           // Size for Image display.
    public int Height { get; init; }
    /// <summary>
    /// Settable after construction, unlike the init-only fields, so the full image can be attached
    /// or released later.
    /// </summary>
    public byte[]? FullPng { get; set; }      // Full image data; null when not held.
    public bool Pinned { get; set; }
    public bool IsCode { get; init; }
}
