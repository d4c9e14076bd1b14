/*
 * Holds a fixed catalogue of named menu-theme presets and maps stored themes into a flat shape for
 * public output. ThemePresetData keeps 23 ThemePresetDto entries in one static list, built once
 * when the class is first used, and GetPreset finds one by name without regard to case.
 * PublicThemeDto has two factories, FromTheme and FromEntity, that copy the same 30 values from
 * either a QrMenuThemeDto or a QrMenuTheme entity. Nothing here links the presets to
 * PublicThemeDto; the two parts share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraviLin.Shared.DTOs.QrMenu
{
    /// <summary>
    /// Tema preset verileri - Açık ve Koyu temalar
    /// Tüm presetler Açık/Koyu zıtlık kuralına uygun olarak tasarlanmıştır:
    /// - Koyu mod: Açık renkler (beyaz, krem, zarif tonlar)
    /// - Açık mod: Koyu renkler (siyah, gri, doygun tonlar)
    /// </summary>
    public static class ThemePresetData
    {
        /// <summary>
        /// Every preset lookup reads this one shared list, in its declared order. The readonly
        /// keyword fixes only the reference, not the contents, so adding or removing entries at
        /// runtime changes what GetPreset returns everywhere. Entries that use ProductLayout "list"
        /// also use GridColumns 1, and "grid" entries use 2. CategoryLayoutStyle matches the
        /// product layout except in bistro-ink, which pairs a grid with categoryList. Only minimal
        /// and sakura set ShowProductDescriptions; every entry sets AnimationsEnabled to true. The
        /// "KARMA" group mixes dark entries (bistro-ink, urban-slate, chef-steel, ramen-bar) with
        /// light ones (atelier-cream, fresh-mint, market-day, dessert-pop).
        /// </summary>
        public static readonly List<ThemePresetDto> Presets = new()
    {
        // ============== KOYU TEMALAR ==============
        new ThemePresetDto
        {
            // Name is the key GetPreset matches against, so every entry needs a distinct value
            // even when case is ignored. If two names differed only in case, the later entry could
            // never be found, because the search stops at the first match in list order. The shown
            // names are all lowercase, and multi-word names use hyphens, such as "bistro-ink".
            // DisplayName and Description play no part in the lookup. Each entry pairs a dark
            // BackgroundColor with a light TextColor, or the reverse. Here "#0f172a" sits under
            // "#f8fafc" text, and TextMutedColor sits between the two for secondary text.
            Name = "modern",
            DisplayName = "Modern Dark",
            Description = "Koyu tonlarda modern ve şık tasarım",
            PrimaryColor = "#6366f1",
            SecondaryColor = "#8b5cf6",
            AccentColor = "#f59e0b",
            BackgroundColor = "#0f172a",
            SurfaceColor = "#1e293b",
            TextColor = "#f8fafc",
            TextMutedColor = "#94a3b8",
            FontFamily = "Inter",
            BorderRadius = "12px",
            ButtonStyle = "rounded",
            CardStyle = "elevated",
            HeaderStyle = "glassmorphism",
            ProductLayout = "grid",
            CategoryLayoutStyle = "categoryGrid",
            GridColumns = 2,
            AnimationsEnabled = true
        },
        new ThemePresetDto
        {
            Name = "sunset",
            DisplayName = "Sunset Grill",
            Description = "Izgara restoranları için sıcak gün batımı tonları",
            // KOYU TEMA: Açık renkler, sıcak tonlar
            PrimaryColor = "#ea580c", // Turuncu - yeterince parlak
            SecondaryColor = "#c2410c", // Koyu turuncu
            AccentColor = "#facc15", // Altın sarısı - parlak
            BackgroundColor = "#1c1917", // Çok koyu kahve
            SurfaceColor = "#292524", // Koyu surface
            TextColor = "#fafaf9", // Açık krem - kontrastlı
            TextMutedColor = "#a8a29e", // Soluk ten rengi
            FontFamily = "Montserrat",
            BorderRadius = "10px",
            ButtonStyle = "rounded",
            CardStyle = "elevated",
            HeaderStyle = "glassmorphism",
            ProductLayout = "grid",
            CategoryLayoutStyle = "categoryGrid",
            GridColumns = 2,
            AnimationsEnabled = true
        },
        new ThemePresetDto
        {
            Name = "rustic",
            DisplayName = "Rustic Tavern",
            Description = "Steakhouse ve meyhane için rustik ahşap tonları",
            // KOYU TEMA: Sıcak ahşap tonları, açık metin
            PrimaryColor = "#b45309", // Koyu amber
            SecondaryColor = "#92400e", // Kahve
            AccentColor = "#f59e0b", // Parlak amber
            BackgroundColor = "#292524", // Çok koyu
            SurfaceColor = "#44403c", // Koyu surface
            TextColor = "#fafaf9", // Açık krem
            TextMutedColor = "#a8a29e", // Soluk
            FontFamily = "Bitter",
            BorderRadius = "4px",
            ButtonStyle = "square",
            CardStyle = "outlined",
            HeaderStyle = "solid",
            ProductLayout = "list",
            CategoryLayoutStyle = "categoryList",
            GridColumns = 1,
            AnimationsEnabled = true
        },
        new ThemePresetDto
        {
            Name = "midnight",
            DisplayName = "Midnight Elegance",
            Description = "Fine dining ve kokteyl barları için zarif gece teması",
            // KOYU TEMA: Zarif, kontrastlı
            PrimaryColor = "#818cf8", // Lavanta mavisi - açık ve zarif
            SecondaryColor = "#6366f1", // Mavi-mor
            AccentColor = "#c084fc", // Lavanta mor
            BackgroundColor = "#030712", // Gece siyahı
            SurfaceColor = "#111827", // Koyu surface
            TextColor = "#f9fafb", // Beyaz - kontrast
            TextMutedColor = "#9ca3af", // Gri
            FontFamily = "Cormorant Garamond",
            BorderRadius = "8px",
            ButtonStyle = "pill",
            CardStyle = "elevated",
            HeaderStyle = "glassmorphism",
            ProductLayout = "grid",
            CategoryLayoutStyle = "categoryGrid",
            GridColumns = 2,
            AnimationsEnabled = true
        },
        new ThemePresetDto
        {
            Name = "neon",
            DisplayName = "Neon Nights",
            Description = "Modern barlar ve gece kulüpleri için neon tema",
            // KOYU TEMA: Neon renkler - maksimum kontrast
            PrimaryColor = "#e879f9", // Neon pembe
            SecondaryColor = "#a855f7", // Neon mor
            AccentColor = "#22d3ee", // Neon cyan
            BackgroundColor = "#09090b", // Mükemmel siyah
            SurfaceColor = "#18181b", // Koyu surface
            TextColor = "#fafafa", // Beyaz
            TextMutedColor = "#a1a1aa", // Soluk beyaz
            FontFamily = "Rajdhani",
            BorderRadius = "8px",
            ButtonStyle = "pill",
            CardStyle = "elevated",
            HeaderStyle = "glassmorphism",
            ProductLayout = "grid",
            CategoryLayoutStyle = "categoryGrid",
            GridColumns = 2,
            AnimationsEnabled = true
        },
        new ThemePresetDto
        {
            Name = "luxury",
            DisplayName = "Luxury Gold",
            Description = "Lüks ve zarif altın temalı tasarım",
            // KOYU TEMA: Altın ve krema - zarif kontrast
            PrimaryColor = "#d4af37", // Klasik altın
            SecondaryColor = "#b8860b", // Koyu altın
            AccentColor = "#ffd700", // Parlak altın
            BackgroundColor = "#1a1a2e", // Koyu mavi
            SurfaceColor = "#16213e", // Koyu lacivert
            TextColor = "#eef2ff", // Açık beyaz
            TextMutedColor = "#9ca3af",
            FontFamily = "Playfair Display",
            BorderRadius = "8px",
            ButtonStyle = "pill",
            CardStyle = "elevated",
            HeaderStyle = "glassmorphism",
            ProductLayout = "grid",
            CategoryLayoutStyle = "categoryGrid",
            GridColumns = 2,
            AnimationsEnabled = true
        },

        // ============== AÇIK TEMALAR ==============
        new ThemePresetDto
        {
            Name = "classic",
            DisplayName = "Classic Light",
            Description = "Klasik ve profesyonel açık tema",
            // AÇIK TEMA: Koyu metin, yüksek kontrast
            PrimaryColor = "#dc2626", // Kırmızı
            SecondaryColor = "#991b1b", // Koyu kırmızı  
            AccentColor = "#ea580c", // Turuncu
            BackgroundColor = "#ffffff", // Beyaz
            SurfaceColor = "#f8fafc", // Açık gri
            TextColor = "#1e293b", // Koyu slate - kontrast için
            TextMutedColor = "#64748b",
            FontFamily = "Lora",
            BorderRadius = "4px",
            ButtonStyle = "square",
            CardStyle = "outlined",
            HeaderStyle = "solid",
            ProductLayout = "list",
            CategoryLayoutStyle = "categoryList",
            GridColumns = 1,
            AnimationsEnabled = true
        },
        new ThemePresetDto
        {
            Name = "minimal",
            DisplayName = "Minimal",
            Description = "Sade ve minimalist tasarım",
            // AÇIK TEMA: Siyah metin, beyaz arka plan
            PrimaryColor = "#000000", // Siyah
            SecondaryColor = "#374151", // Koyu gri
            AccentColor = "#6b7280", // Orta gri
            BackgroundColor = "#fafafa", // Çok açık gri
            SurfaceColor = "#ffffff", // Beyaz
            TextColor = "#111827", // Neredeyse siyah
            TextMutedColor = "#9ca3af", // Gri
            FontFamily = "Roboto",
            BorderRadius = "0px",
            ButtonStyle = "square",
            CardStyle = "flat",
            HeaderStyle = "transparent",
            ProductLayout = "grid",
            CategoryLayoutStyle = "categoryGrid",
            GridColumns = 2,
            ShowProductDescriptions = true,
            AnimationsEnabled = true
        },
        new ThemePresetDto
        {
            Name = "nature",
            DisplayName = "Natural Green",
            Description = "Doğal ve taze yeşil tonlarında tasarım",
            // AÇIK TEMA: Koyu yeşil metin
            PrimaryColor = "#059669", // Zümrüt yeşili
            SecondaryColor = "#047857", // Koyu yeşil
            AccentColor = "#10b981", // Parlak yeşil
            BackgroundColor = "#f0fdf4", // Çok açık yeşil
            SurfaceColor = "#ecfdf5", // Açık yeşil
            TextColor = "#064e3b", // Koyu yeşil - kontrast
            TextMutedColor = "#6b7280",
            FontFamily = "Open Sans",
            BorderRadius = "16px",
            ButtonStyle = "rounded",
            CardStyle = "flat",
            HeaderStyle = "solid",
            ProductLayout = "grid",
            CategoryLayoutStyle = "categoryGrid",
            GridColumns = 2,
            AnimationsEnabled = true
        },
        new ThemePresetDto
        {
            Name = "ocean",
            DisplayName = "Ocean Blue",
            Description = "Deniz ürünleri restoranları için okyanus mavisi",
            // AÇIK TEMA: Koyu mavi metin
            PrimaryColor = "#0284c7", // Okyanus mavisi
            SecondaryColor = "#0369a1", // Koyu mavi
            AccentColor = "#22d3ee", // Cyan
            BackgroundColor = "#f0f9ff", // Çok açık mavi
            SurfaceColor = "#e0f2fe", // Açık mavi
            TextColor = "#0c4a6e", // Koyu mavi - kontrast
            TextMutedColor = "#64748b",
            FontFamily = "Lato",
            BorderRadius = "12px",
            ButtonStyle = "rounded",
            CardStyle = "flat",
            HeaderStyle = "solid",
            ProductLayout = "grid",
            CategoryLayoutStyle = "categoryGrid",
            GridColumns = 2,
            AnimationsEnabled = true
        },
        new ThemePresetDto
        {
            Name = "coffee",
            DisplayName = "Coffee House",
            Description = "Kahve dükkanları ve kafeler için sıcak tonlar",
            // AÇIK TEMA: Koyu kahve metin
            PrimaryColor = "#78350f", // Koyu kahve
            SecondaryColor = "#92400e", // Kahve
            AccentColor = "#d97706", // Amber
            BackgroundColor = "#fffbeb", // Krema
            SurfaceColor = "#fef3c7", // Açık krema
            TextColor = "#451a03", // Çok koyu kahve - kontrast
            TextMutedColor = "#78716c",
            FontFamily = "Merriweather",
            BorderRadius = "8px",
            ButtonStyle = "rounded",
            CardStyle = "elevated",
            HeaderStyle = "solid",
            ProductLayout = "list",
            CategoryLayoutStyle = "categoryList",
            GridColumns = 1,
            AnimationsEnabled = true
        },
        new ThemePresetDto
        {
            Name = "rose",
            DisplayName = "Rose Garden",
            Description = "Pastaneler ve romantik kafeler için gül pembesi",
            // AÇIK TEMA: Koyu pembe metin
            PrimaryColor = "#db2777", // Gül pembesi
            SecondaryColor = "#be185d", // Koyu pembe
            AccentColor = "#f472b6", // Açık pembe
            BackgroundColor = "#fdf2f8", // Çok açık pembe
            SurfaceColor = "#fce7f3", // Açık pembe
            TextColor = "#831843", // Koyu bordo - kontrast
            TextMutedColor = "#9f1239",
            FontFamily = "Poppins",
            BorderRadius = "20px",
            ButtonStyle = "pill",
            CardStyle = "elevated",
            HeaderStyle = "glassmorphism",
            ProductLayout = "grid",
            CategoryLayoutStyle = "categoryGrid",
            GridColumns = 2,
            AnimationsEnabled = true
        },
        new ThemePresetDto
        {
            Name = "sakura",
            DisplayName = "Cherry Blossom",
            Description = "Japon ve Asya restoranları için sakura teması",
            // AÇIK TEMA: Koyu metin
            PrimaryColor = "#f472b6", // Sakura pembe
            SecondaryColor = "#ec4899", // Pembe
            AccentColor = "#fbbf24", // Amber
            BackgroundColor = "#fefce8", // Krema
            SurfaceColor = "#fef9c3", // Açık sarı
            TextColor = "#422006", // Koyu kahve - kontrast
            TextMutedColor = "#78716c",
            FontFamily = "Noto Sans",
            BorderRadius = "4px",
            ButtonStyle = "square",
            CardStyle = "flat",
            HeaderStyle = "solid",
            ProductLayout = "list",
            CategoryLayoutStyle = "categoryList",
            GridColumns = 1,
            ShowProductDescriptions = true,
            AnimationsEnabled = true
        },
        new ThemePresetDto
        {
            Name = "mediterranean",
            DisplayName = "Mediterranean",
            Description = "Türk, Yunan ve Akdeniz mutfağı için turkuaz tonları",
            // AÇIK TEMA: Koyu turkuaz metin
            PrimaryColor = "#0891b2", // Turkuaz
            SecondaryColor = "#0e7490", // Koyu turkuaz
            AccentColor = "#f97316", // Turuncu
            BackgroundColor = "#ffffff", // Beyaz
            SurfaceColor = "#ecfeff", // Açık turkuaz
            TextColor = "#164e63", // Koyu cyan - kontrast
            TextMutedColor = "#64748b",
            FontFamily = "Nunito",
            BorderRadius = "12px",
            ButtonStyle = "rounded",
            CardStyle = "outlined",
            HeaderStyle = "solid",
            ProductLayout = "grid",
            CategoryLayoutStyle = "categoryGrid",
            GridColumns = 2,
            AnimationsEnabled = true
        },
        new ThemePresetDto
        {
            Name = "tropical",
            DisplayName = "Tropical Paradise",
            Description = "Plaj restoranları ve tropikal mekanlar için canlı renkler",
            // AÇIK TEMA: Koyu yeşil metin
            PrimaryColor = "#16a34a", // Tropikal yeşil
            SecondaryColor = "#15803d", // Koyu yeşil
            AccentColor = "#f472b6", // Pembe çiçek
            BackgroundColor = "#fffbeb", // Kum rengi
            SurfaceColor = "#fef3c7", // Açık kum
            TextColor = "#166534", // Koyu yeşil - kontrast
            TextMutedColor = "#65a30d",
            FontFamily = "Quicksand",
            BorderRadius = "16px",
            ButtonStyle = "pill",
            CardStyle = "flat",
            HeaderStyle = "transparent",
            ProductLayout = "grid",
            CategoryLayoutStyle = "categoryGrid",
            GridColumns = 2,
            AnimationsEnabled = true
        },

        // ============== KARMA TEMALAR ==============
        new ThemePresetDto
        {
            Name = "bistro-ink",
            DisplayName = "Bistro Ink",
            Description = "Modern bistro ve şehir restoranları için net, sıcak koyu tema",
            PrimaryColor = "#e11d48",
            SecondaryColor = "#be123c",
            AccentColor = "#f59e0b",
            BackgroundColor = "#18181b",
            SurfaceColor = "#27272a",
            TextColor = "#fafafa",
            TextMutedColor = "#a1a1aa",
            FontFamily = "Rubik",
            BorderRadius = "18px",
            ButtonStyle = "pill",
            CardStyle = "elevated",
            HeaderStyle = "glassmorphism",
            ProductLayout = "grid",
            CategoryLayoutStyle = "categoryList",
            GridColumns = 2,
            AnimationsEnabled = true
        },
        new ThemePresetDto
        {
            Name = "atelier-cream",
            DisplayName = "Atelier Cream",
            Description = "Pastane, brunch ve butik kafeler için yumuşak premium açık tema",
            PrimaryColor = "#c2410c",
            SecondaryColor = "#9a3412",
            AccentColor = "#f59e0b",
            BackgroundColor = "#fff7ed",
            SurfaceColor = "#ffedd5",
            TextColor = "#431407",
            TextMutedColor = "#7c2d12",
            FontFamily = "Nunito",
            BorderRadius = "22px",
            ButtonStyle = "pill",
            CardStyle = "elevated",
            HeaderStyle = "glassmorphism",
            ProductLayout = "grid",
            CategoryLayoutStyle = "categoryGrid",
            GridColumns = 2,
            AnimationsEnabled = true
        },
        new ThemePresetDto
        {
            Name = "urban-slate",
            DisplayName = "Urban Slate",
            Description = "Hızlı servis, burger ve modern paket mutfakları için sade koyu tema",
            PrimaryColor = "#0ea5e9",
            SecondaryColor = "#0369a1",
            AccentColor = "#f97316",
            BackgroundColor = "#0f172a",
            SurfaceColor = "#1e293b",
            TextColor = "#f8fafc",
            TextMutedColor = "#94a3b8",
            FontFamily = "Poppins",
            BorderRadius = "16px",
            ButtonStyle = "rounded",
            CardStyle = "elevated",
            HeaderStyle = "glassmorphism",
            ProductLayout = "list",
            CategoryLayoutStyle = "categoryList",
            GridColumns = 1,
            AnimationsEnabled = true
        },
        new ThemePresetDto
        {
            Name = "fresh-mint",
            DisplayName = "Fresh Mint",
            Description = "Salata, vegan ve sağlıklı menüler için ferah yeşil açık tema",
            PrimaryColor = "#0f766e",
            SecondaryColor = "#115e59",
            AccentColor = "#84cc16",
            BackgroundColor = "#f8fafc",
            SurfaceColor = "#ecfdf5",
            TextColor = "#134e4a",
            TextMutedColor = "#64748b",
            FontFamily = "Quicksand",
            BorderRadius = "20px",
            ButtonStyle = "pill",
            CardStyle = "flat",
            HeaderStyle = "solid",
            ProductLayout = "grid",
            CategoryLayoutStyle = "categoryGrid",
            GridColumns = 2,
            AnimationsEnabled = true
        },
        new ThemePresetDto
        {
            Name = "chef-steel",
            DisplayName = "Chef Steel",
            Description = "Fine dining ve chef restoranları için kontrastlı modern metal tema",
            PrimaryColor = "#ef4444",
            SecondaryColor = "#991b1b",
            AccentColor = "#d4af37",
            BackgroundColor = "#111827",
            SurfaceColor = "#1f2937",
            TextColor = "#f9fafb",
            TextMutedColor = "#9ca3af",
            FontFamily = "Montserrat",
            BorderRadius = "14px",
            ButtonStyle = "rounded",
            CardStyle = "outlined",
            HeaderStyle = "glassmorphism",
            ProductLayout = "grid",
            CategoryLayoutStyle = "categoryGrid",
            GridColumns = 2,
            AnimationsEnabled = true
        },
        new ThemePresetDto
        {
            Name = "market-day",
            DisplayName = "Market Day",
            Description = "Aile restoranları ve esnaf lokantaları için okunaklı açık tema",
            PrimaryColor = "#2563eb",
            SecondaryColor = "#1d4ed8",
            AccentColor = "#f97316",
            BackgroundColor = "#f8fafc",
            SurfaceColor = "#ffffff",
            TextColor = "#0f172a",
            TextMutedColor = "#64748b",
            FontFamily = "Open Sans",
            BorderRadius = "12px",
            ButtonStyle = "rounded",
            CardStyle = "outlined",
            HeaderStyle = "solid",
            ProductLayout = "list",
            CategoryLayoutStyle = "categoryList",
            GridColumns = 1,
            AnimationsEnabled = true
        },
        new ThemePresetDto
        {
            Name = "dessert-pop",
            DisplayName = "Dessert Pop",
            Description = "Tatlıcı, dondurma ve bubble tea konseptleri için canlı modern tema",
            PrimaryColor = "#db2777",
            SecondaryColor = "#be185d",
            AccentColor = "#14b8a6",
            BackgroundColor = "#fff1f2",
            SurfaceColor = "#ffffff",
            TextColor = "#4a044e",
            TextMutedColor = "#86198f",
            FontFamily = "Poppins",
            BorderRadius = "24px",
            ButtonStyle = "pill",
            CardStyle = "elevated",
            HeaderStyle = "glassmorphism",
            ProductLayout = "grid",
            CategoryLayoutStyle = "categoryGrid",
            GridColumns = 2,
            AnimationsEnabled = true
        },
        new ThemePresetDto
        {
            Name = "ramen-bar",
            DisplayName = "Ramen Bar",
            Description = "Asya mutfağı ve noodle barlar için koyu, enerjik ve temiz tema",
            PrimaryColor = "#dc2626",
            SecondaryColor = "#991b1b",
            AccentColor = "#eab308",
            BackgroundColor = "#1c1917",
            SurfaceColor = "#292524",
            TextColor = "#fafaf9",
            TextMutedColor = "#a8a29e",
            FontFamily = "Noto Sans",
            BorderRadius = "10px",
            ButtonStyle = "rounded",
            CardStyle = "elevated",
            HeaderStyle = "solid",
            ProductLayout = "list",
            CategoryLayoutStyle = "categoryList",
            GridColumns = 1,
            AnimationsEnabled = true
        }
    };

        /// <summary>
        /// Preset adına göre tema getirir
        /// </summary>
        public static ThemePresetDto? GetPreset(string name)
        {
            // Scans Presets in order and returns the first entry whose Name equals the argument
            // under an ordinal, case-insensitive comparison. For example, "Modern" or "MODERN"
            // returns the "modern" entry, while "modern " with a trailing space matches nothing.
            // The method returns null when no entry matches, and callers must handle that result.
            // A null argument also returns null, because string.Equals returns false for a null
            // value instead of throwing. The method returns the shared instance from the list
            // rather than a copy, so changing its properties changes the preset for every later
            // lookup.
            return Presets.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Public API için tema DTO'su - tüm tema özelliklerini içerir
    /// </summary>
    public class PublicThemeDto
    {
        /// <summary>
        /// Ana renk (buton, link, vurgu)
        /// </summary>
        public string? PrimaryColor { get; set; }

        /// <summary>
        /// İkincil renk
        /// </summary>
        public string? SecondaryColor { get; set; }

        /// <summary>
        /// Vurgu rengi (altın, gümüş, vb.)
        /// </summary>
        public string? AccentColor { get; set; }

        /// <summary>
        /// Arka plan rengi
        /// </summary>
        public string? BackgroundColor { get; set; }

        /// <summary>
        /// Yüzey rengi (kartlar, modallar)
        /// </summary>
        public string? SurfaceColor { get; set; }

        /// <summary>
        /// Ana metin rengi
        /// </summary>
        public string? TextColor { get; set; }

        /// <summary>
        /// Soluk metin rengi
        /// </summary>
        public string? TextMutedColor { get; set; }

        /// <summary>
        /// Genel font ailesi (Google Fonts)
        /// </summary>
        public string? FontFamily { get; set; }

        /// <summary>
        /// Temel font boyutu (rem cinsinden, örn: "1rem", "1.1rem")
        /// </summary>
        public string? FontSizeBase { get; set; }

        /// <summary>
        /// Normal font kalınlığı (400, 500, 600)
        /// </summary>
        public string? FontWeightNormal { get; set; }

        /// <summary>
        /// Kalın font kalınlığı (700, 800, 900)
        /// </summary>
        public string? FontWeightBold { get; set; }

        /// <summary>
        /// Köşe yuvarlaklığı (en küçük), örn: "8px"
        /// </summary>
        public string? BorderRadius { get; set; }

        /// <summary>
        /// Kart gölgesi (örn: "0 4px 6px rgba(0,0,0,0.1)")
        /// </summary>
        public string? CardShadow { get; set; }

        /// <summary>
        /// Spacing birimi, örn: "0.5rem", "1rem"
        /// </summary>
        public string? SpacingUnit { get; set; }

        /// <summary>
        /// Buton stili: rounded, pill, square, vb.
        /// </summary>
        public string? ButtonStyle { get; set; }

        /// <summary>
        /// Kart görünüm stili: flat, elevated, outlined
        /// </summary>
        public string? CardStyle { get; set; }

        /// <summary>
        /// Header stili: solid, glassmorphism, transparent
        /// </summary>
        public string? HeaderStyle { get; set; }

        /// <summary>
        /// Ürün düzeni: grid, list
        /// </summary>
        public string? ProductLayout { get; set; }

        /// <summary>
        /// Kategori düzen stili: categoryGrid, categoryList
        /// </summary>
        public string? CategoryLayoutStyle { get; set; }

        /// <summary>
        /// Grid sütun sayısı
        /// </summary>
        public int? GridColumns { get; set; }

        /// <summary>
        /// Ürün görsellerini gösterme
        /// </summary>
        public bool ShowProductImages { get; set; } = true;

        /// <summary>
        /// Ürün açıklamalarını gösterme
        /// </summary>
        public bool ShowProductDescriptions { get; set; } = true;

        /// <summary>
        /// Kategori görsellerini gösterme
        /// </summary>
        public bool ShowCategoryImages { get; set; } = true;

        /// <summary>
        /// Kategori açıklamalarını gösterme
        /// </summary>
        public bool ShowCategoryDescriptions { get; set; } = true;

        /// <summary>
        /// Logo URL
        /// </summary>
        public string? LogoUrl { get; set; }

        /// <summary>
        /// Banner görsel URL
        /// </summary>
        public string? BannerImageUrl { get; set; }

        /// <summary>
        /// Arka plan görsel URL
        /// </summary>
        public string? BackgroundImageUrl { get; set; }

        /// <summary>
        /// Animasyonlar
        /// </summary>
        public bool AnimationsEnabled { get; set; } = true;

        /// <summary>
        /// Custom CSS aktif mi
        /// </summary>
        public bool CustomCssEnabled { get; set; }

        /// <summary>
        /// Custom CSS son güncelleme
        /// </summary>
        public DateTime? CustomCssUpdatedAt { get; set; }

        /// <summary>
        /// QrMenuThemeDto'dan PublicThemeDto'a dönüştürür
        /// </summary>
        public static PublicThemeDto FromTheme(QrMenuThemeDto theme)
        {
            // Copies all 30 properties one-to-one from the QrMenuThemeDto without checking or
            // transforming any of them, so null colours, fonts and URLs stay null. The copied
            // boolean values replace the true defaults declared on this type. Custom CSS is
            // carried only as CustomCssEnabled and CustomCssUpdatedAt; this type has no property
            // that holds CSS text. Passing a null theme throws NullReferenceException when the
            // first property is read. Any property added to PublicThemeDto must also be copied
            // here and in FromEntity, or it will be left at its default.
            return new PublicThemeDto
            {
                PrimaryColor = theme.PrimaryColor,
                SecondaryColor = theme.SecondaryColor,
                AccentColor = theme.AccentColor,
                BackgroundColor = theme.BackgroundColor,
                SurfaceColor = theme.SurfaceColor,
                TextColor = theme.TextColor,
                TextMutedColor = theme.TextMutedColor,
                FontFamily = theme.FontFamily,
                FontSizeBase = theme.FontSizeBase,
                FontWeightNormal = theme.FontWeightNormal,
                FontWeightBold = theme.FontWeightBold,
                BorderRadius = theme.BorderRadius,
                CardShadow = theme.CardShadow,
                SpacingUnit = theme.SpacingUnit,
                ButtonStyle = theme.ButtonStyle,
                CardStyle = theme.CardStyle,
                HeaderStyle = theme.HeaderStyle,
                ProductLayout = theme.ProductLayout,
                CategoryLayoutStyle = theme.CategoryLayoutStyle,
                GridColumns = theme.GridColumns,
                ShowProductImages = theme.ShowProductImages,
                ShowProductDescriptions = theme.ShowProductDescriptions,
                ShowCategoryImages = theme.ShowCategoryImages,
                ShowCategoryDescriptions = theme.ShowCategoryDescriptions,
                LogoUrl = theme.LogoUrl,
                BannerImageUrl = theme.BannerImageUrl,
                BackgroundImageUrl = theme.BackgroundImageUrl,
                AnimationsEnabled = theme.AnimationsEnabled,
                CustomCssEnabled = theme.CustomCssEnabled,
                CustomCssUpdatedAt = theme.CustomCssUpdatedAt
            };
        }

        /// <summary>
        /// QrMenuTheme Entity'sinden PublicThemeDto'a dönüştürür
        /// </summary>
        public static PublicThemeDto FromEntity(Models.QrMenuTheme theme)
        {
            // Does the same 30-property copy as FromTheme, but reads from the Models.QrMenuTheme
            // entity, so either source gives the same public shape. The two factories must be
            // changed together: a property assigned in one but not the other makes the output
            // depend on where the theme came from. Values pass through exactly as stored, with no
            // defaults or validation added. A colour is not checked to be valid hex, and
            // GridColumns may stay null. A null entity throws NullReferenceException, because the
            // object initializer reads theme.PrimaryColor first.
            return new PublicThemeDto
            {
                PrimaryColor = theme.PrimaryColor,
                SecondaryColor = theme.SecondaryColor,
                AccentColor = theme.AccentColor,
                BackgroundColor = theme.BackgroundColor,
                SurfaceColor = theme.SurfaceColor,
                TextColor = theme.TextColor,
                TextMutedColor = theme.TextMutedColor,
                FontFamily = theme.FontFamily,
                FontSizeBase = theme.FontSizeBase,
                FontWeightNormal = theme.FontWeightNormal,
                FontWeightBold = theme.FontWeightBold,
                BorderRadius = theme.BorderRadius,
                CardShadow = theme.CardShadow,
                SpacingUnit = theme.SpacingUnit,
                ButtonStyle = theme.ButtonStyle,
                CardStyle = theme.CardStyle,
                HeaderStyle = theme.HeaderStyle,
                ProductLayout = theme.ProductLayout,
                CategoryLayoutStyle = theme.CategoryLayoutStyle,
                GridColumns = theme.GridColumns,
                ShowProductImages = theme.ShowProductImages,
                ShowProductDescriptions = theme.ShowProductDescriptions,
                ShowCategoryImages = theme.ShowCategoryImages,
                ShowCategoryDescriptions = theme.ShowCategoryDescriptions,
                LogoUrl = theme.LogoUrl,
                BannerImageUrl = theme.BannerImageUrl,
                BackgroundImageUrl = theme.BackgroundImageUrl,
                AnimationsEnabled = theme.AnimationsEnabled,
                CustomCssEnabled = theme.CustomCssEnabled,
                CustomCssUpdatedAt = theme.CustomCssUpdatedAt
            };
        }
    }
}
