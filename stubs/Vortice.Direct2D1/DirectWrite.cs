// Stands in for Vortice.DirectWrite, which ships inside the unserved Vortice.Direct2D1 package:
// only the text-format members that Scope/Direct3D/MeterD2DHost and ScopeD3DRenderer call. Its
// factory throws PlatformNotSupportedException, as the Direct2D stand-in's does.
namespace Vortice.DirectWrite;

public static class DWrite
{
    public static T DWriteCreateFactory<T>(FactoryType factoryType = FactoryType.Shared) where T : IDWriteFactory =>
        throw new PlatformNotSupportedException("DirectWrite is not available: the Vortice.Direct2D1 stand-in is built in.");
}

public enum FactoryType { Shared, Isolated }
public enum FontWeight { Thin = 100, Light = 300, Normal = 400, Medium = 500, SemiBold = 600, Bold = 700, Black = 900 }
public enum FontStyle { Normal, Oblique, Italic }
public enum FontStretch { Undefined, UltraCondensed, ExtraCondensed, Condensed, SemiCondensed, Normal, SemiExpanded, Expanded, ExtraExpanded, UltraExpanded }
public enum TextAlignment { Leading, Trailing, Center, Justified }
public enum ParagraphAlignment { Near, Far, Center }
public enum WordWrapping { Wrap, NoWrap }

public interface IDWriteFactory : IDisposable
{
    IDWriteTextFormat CreateTextFormat(string fontFamilyName, object? fontCollection, FontWeight fontWeight,
        FontStyle fontStyle, FontStretch fontStretch, float fontSize, string localeName);
}

public interface IDWriteTextFormat : IDisposable
{
    TextAlignment TextAlignment { get; set; }
    ParagraphAlignment ParagraphAlignment { get; set; }
    WordWrapping WordWrapping { get; set; }
}
