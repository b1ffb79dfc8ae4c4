/*
 * Defines the application's MudBlazor look as one shared MudTheme, with a light palette, a dark
 * palette and a border radius. Both palettes use the same amber Primary. Each main color is paired
 * with a contrast text color, so a component drawn on that color keeps readable text.
 */
using MudBlazor;

namespace IxdaNo.Shared;

/// <summary>
/// A static holder only; it has no members apart from the single theme field.
/// </summary>
public static class VoltTheme
{
    /// <summary>
    /// Built once when the class is first used. Every reader gets this same object, so changing a
    /// palette property at run time changes the theme for all of them. In the light palette the app
    /// bar is dark on a light background; in the dark palette Warning reuses the Primary amber.
    /// </summary>
    public static readonly MudTheme DefaultTheme = new()
    {
        PaletteLight = new PaletteLight()
        {
            Primary = "#F59E0B",          // Electric Gold / Amber
            PrimaryContrastText = "#0F172A",
            Secondary = "#0F172A",        // Deep Slate
            SecondaryContrastText = "#FFFFFF",
            Background = "#F8FAFC",       // Light slate background
            Surface = "#FFFFFF",
            AppbarBackground = "#0F172A", // Deep slate header
            AppbarText = "#F8FAFC",       // Light text on dark header
            DrawerBackground = "#FFFFFF",
            DrawerText = "#0F172A",
            LinesDefault = "#E2E8F0",
            LinesInputs = "#CBD5E1",
            TableLines = "#E2E8F0",
            TextPrimary = "#0F172A",
            TextSecondary = "#475569",
            TextDisabled = "#94A3B8",
            Success = "#059669",
            SuccessContrastText = "#FFFFFF",
            Error = "#DC2626",
            ErrorContrastText = "#FFFFFF",
            Warning = "#D97706",
            WarningContrastText = "#FFFFFF",
            Info = "#0284C7",
            InfoContrastText = "#FFFFFF",
            ActionDefault = "#475569",
        },
        PaletteDark = new PaletteDark()
        {
            Primary = "#F59E0B",          // Electric Gold
            PrimaryContrastText = "#090A0F",
            Secondary = "#E2E8F0",        // Light slate secondary
            SecondaryContrastText = "#090A0F",
            Background = "#090A0F",       // Immersive dark background
            Surface = "#12151C",          // Slightly lighter surface cards to separate from background
            AppbarBackground = "#090A0F",
            AppbarText = "#F1F5F9",
            DrawerBackground = "#12151C",
            DrawerText = "#F1F5F9",
            LinesDefault = "#1E2430",
            LinesInputs = "#2D3748",
            TableLines = "#1E2430",
            TextPrimary = "#F1F5F9",
            TextSecondary = "#94A3B8",
            TextDisabled = "#64748B",
            Success = "#10B981",
            SuccessContrastText = "#090A0F",
            Error = "#EF4444",
            ErrorContrastText = "#FFFFFF",
            Warning = "#F59E0B",
            WarningContrastText = "#090A0F",
            Info = "#38BDF8",
            InfoContrastText = "#090A0F",
            ActionDefault = "#94A3B8",
        },
        LayoutProperties = new LayoutProperties()
        {
            DefaultBorderRadius = "4px"
        }
    };
}
