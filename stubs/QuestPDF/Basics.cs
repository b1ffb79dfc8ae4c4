// Stand-in for QuestPDF (not served by NuGet here), drawing through PDFsharp: settings, units, colours, page sizes.
namespace QuestPDF
{
    public static class Settings
    {
        public static Infrastructure.LicenseType License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community }

    // Point is the default for calls that pass no unit.
    public enum Unit { Point, Centimetre }

    // A slot that one element can be put into.
    public interface IContainer { }
}

namespace QuestPDF.Helpers
{
    public static class PageSizes
    {
        public static readonly (float W, float H) A4 = (595.28f, 841.89f);
    }

    // Material palette values as "#RRGGBB".
    public static class Colors
    {
        public const string White = "#FFFFFF", Black = "#000000";
        public static class Blue { public const string Darken2 = "#1976D2", Darken3 = "#1565C0"; }
        public static class Green { public const string Lighten5 = "#E8F5E9", Lighten2 = "#81C784", Darken2 = "#388E3C", Darken3 = "#2E7D32"; }
        public static class Red { public const string Lighten5 = "#FFEBEE", Lighten2 = "#E57373", Darken2 = "#D32F2F", Darken3 = "#C62828"; }
        public static class Grey
        {
            public const string Lighten5 = "#FAFAFA", Lighten4 = "#F5F5F5", Lighten3 = "#EEEEEE", Lighten2 = "#E0E0E0",
                Medium = "#9E9E9E", Darken1 = "#757575", Darken2 = "#616161";
        }
    }
}
