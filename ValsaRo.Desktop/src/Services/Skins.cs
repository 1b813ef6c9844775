using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace ValsaRo.Desktop.Services
{
    /// <summary>Los temas disponibles y el guardado de la elección. Un tema cambia los
    /// mismos recursos que los estilos usan, y Avalonia vuelve a resolverlos de forma
    /// reactiva: los botones, la barra de la ventana y el selector de fechas cambian
    /// solos, sin reabrir nada.</summary>
    public static class Skins
    {
        /// <summary>Los temas, el predeterminado primero.</summary>
        public static IReadOnlyList<Skin> All { get; } =
        [
            new Skin("dravonix", "Dravonix", "Azul y blanco, el tema original.", IsDark: false,
                Palette(
                    sidebar: "#14243A", sidebarHover: "#1D3150", sidebarText: "#CBD5E1",
                    accent: "#2563EB", accentHover: "#1D4ED8",
                    background: "#F5F6F8", card: "#FFFFFF", border: "#E3E6EB",
                    text: "#111827", muted: "#4B5563",
                    infoText: "#1E40AF", infoBack: "#EFF4FF", neutral: "#F1F2F4",
                    track: "#E5E7EB", chevron: "#C4C9D2")),
            new Skin("noche", "Noche", "Oscuro, cómodo para trabajar de noche.", IsDark: true,
                Palette(
                    sidebar: "#0B1220", sidebarHover: "#18233A", sidebarText: "#CBD5E1",
                    accent: "#3B82F6", accentHover: "#2563EB",
                    background: "#0F172A", card: "#1E293B", border: "#334155",
                    text: "#E5E7EB", muted: "#A3AEC2",
                    infoText: "#BFDBFE", infoBack: "#1E3A6B", neutral: "#273449",
                    track: "#334155", chevron: "#64748B",
                    successText: "#BBF7D0", successBack: "#14532D",
                    warnText: "#FED7AA", warnBack: "#5A2E0E",
                    errorText: "#FECACA", errorBack: "#5F1D1D",
                    code: "#020617")),
            new Skin("esmeralda", "Esmeralda", "Verde profundo con acentos esmeralda.", IsDark: false,
                Palette(
                    sidebar: "#0F2E25", sidebarHover: "#174236", sidebarText: "#C7E3D8",
                    accent: "#059669", accentHover: "#047857",
                    background: "#F3F7F5", card: "#FFFFFF", border: "#DDE7E2",
                    text: "#0F1F1A", muted: "#4A5C55",
                    infoText: "#065F46", infoBack: "#E8F6EF", neutral: "#EEF3F1",
                    track: "#DCE5E1", chevron: "#B8C7C0")),
            new Skin("grafito", "Grafito", "Gris neutro con acento ámbar.", IsDark: false,
                Palette(
                    sidebar: "#1F2328", sidebarHover: "#2D3239", sidebarText: "#D1D5DB",
                    accent: "#C2410C", accentHover: "#9A3412",
                    background: "#F4F4F5", card: "#FFFFFF", border: "#E4E4E7",
                    text: "#18181B", muted: "#52525B",
                    infoText: "#9A3412", infoBack: "#FFF4EC", neutral: "#F1F1F3",
                    track: "#E4E4E7", chevron: "#C4C4CC")),
            new Skin("violeta", "Violeta", "Morado oscuro con acento violeta.", IsDark: false,
                Palette(
                    sidebar: "#241A3D", sidebarHover: "#33275A", sidebarText: "#DDD6FE",
                    accent: "#7C3AED", accentHover: "#6D28D9",
                    background: "#F6F5FA", card: "#FFFFFF", border: "#E5E2F0",
                    text: "#1C1530", muted: "#585170",
                    infoText: "#5B21B6", infoBack: "#F2EEFF", neutral: "#F1EFF7",
                    track: "#E4E0F0", chevron: "#C8C2DC")),
        ];

        /// <summary>El tema aplicado ahora.</summary>
        public static Skin Current { get; private set; } = All[0];

        /// <summary>Aplica el tema guardado, o el predeterminado si no hay ninguno que
        /// coincida, sin volver a guardarlo.</summary>
        public static void ApplySaved()
        {
            // Read under "tema", the same key that Apply writes.
            string key = AppPreferences.Get("tema");
            // The match is exact and case-sensitive, so a missing preference or one stored as
            // "Noche" falls back to the first theme, dravonix. With save: false, a stored key that
            // matches no theme is left as it is and is not replaced by the default's key.
            Apply(All.FirstOrDefault(s => s.Key == key) ?? All[0], save: false);
        }

        /// <summary>Aplica un tema y, salvo que se indique lo contrario, lo guarda.</summary>
        public static void Apply(Skin skin, bool save = true)
        {
            // Checked before Application.Current, so a null skin throws even when no application
            // is running.
            ArgumentNullException.ThrowIfNull(skin);
            Application? app = Application.Current;
            // With no running application nothing changes, even when save is true: Current keeps
            // its value and nothing is saved.
            if (app is null) return;

            // El modo claro u oscuro de Avalonia, que es el que pinta por defecto todo lo
            // que no lleva un color propio.
            app.RequestedThemeVariant = skin.IsDark ? ThemeVariant.Dark : ThemeVariant.Light;

            // Every palette from Palette carries the same 26 keys, so a switch overwrites every
            // brush the previous theme set and none of them survives. Color.Parse throws on a
            // malformed hex value. When it does, the brushes assigned before it keep their new
            // colours, the variant is already switched, and Current and the saved key stay
            // unchanged.
            foreach ((string key, string hex) in skin.Colors)
                app.Resources[key] = new SolidColorBrush(Color.Parse(hex));

            // Set only after every brush is in place, so Current never names a theme whose colours
            // failed to apply.
            Current = skin;
            // Saved last, so a theme is stored only once it has been applied. The stored value is
            // the Key, not the display name.
            if (save) AppPreferences.Set("tema", skin.Key);
        }

        /// <summary>Una paleta. Las claves son las de <c>Estilos.axaml</c>; la explicación
        /// de qué lleva cada color está ahí junto a los estilos que lo consumen.</summary>
        private static Dictionary<string, string> Palette(
            string sidebar, string sidebarHover, string sidebarText,
            string accent, string accentHover,
            string background, string card, string border,
            string text, string muted,
            string infoText, string infoBack, string neutral,
            string track, string chevron,
            string successText = "#166534", string successBack = "#ECFDF3",
            string warnText = "#9A3412", string warnBack = "#FFF7ED",
            string errorText = "#991B1B", string errorBack = "#FEF2F2",
            string code = "#0F172A")
            => new Dictionary<string, string>
            {
                ["Brush.Sidebar"]       = sidebar,
                ["Brush.SidebarHover"]  = sidebarHover,
                ["Brush.SidebarText"]   = sidebarText,
                ["Brush.SidebarTitle"]  = "#FFFFFF",
                ["Brush.Accent"]        = accent,
                ["Brush.AccentHover"]   = accentHover,
                ["Brush.OnAccent"]      = "#FFFFFF",
                ["Brush.Background"]    = background,
                ["Brush.Card"]          = card,
                ["Brush.Border"]        = border,
                ["Brush.Text"]          = text,
                ["Brush.TextMuted"]     = muted,
                ["Brush.SuccessText"]   = successText,
                ["Brush.SuccessBack"]   = successBack,
                ["Brush.InfoText"]      = infoText,
                ["Brush.InfoBack"]      = infoBack,
                ["Brush.WarnText"]      = warnText,
                ["Brush.WarnBack"]      = warnBack,
                ["Brush.ErrorText"]     = errorText,
                ["Brush.ErrorBack"]     = errorBack,
                ["Brush.Code"]          = code,
                ["Brush.CodeText"]      = "#E2E8F0",
                ["Brush.CodeMuted"]     = "#94A3B8",
                ["Brush.Neutral"]       = neutral,
                ["Brush.Track"]         = track,
                ["Brush.Chevron"]       = chevron,
            };
    }
}
