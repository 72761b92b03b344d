using System;
using System.Collections.Generic;
using System.Globalization;

namespace LordaFen.Services.AiImage
{
    /// <summary>
    /// The models of the gpt-image provider, which of them take the 2.5 parameters (quality,
    /// background, output resolution), and the endpoint each model is submitted to.
    /// </summary>
    public static class GptImageCatalog
    {
        /// <summary>(key, label, points) of each model, in display order.</summary>
        public static readonly IReadOnlyList<Tuple<string, string, int>> Models = new[]
        {
            Tuple.Create("gpt-image-1", "gpt-image-1", 20),
            Tuple.Create("gpt-image-2.5", "gpt-image-2.5", 30),
            Tuple.Create("gpt-image-2.5-pro", "gpt-image-2.5 Pro", 40),
        };

        /// <summary>Output sizes; "auto" lets the model choose the ratio.</summary>
        public static readonly IReadOnlyList<string> Sizes = new[] { "auto", "1024x1024", "1536x1024", "1024x1536" };

        /// <summary>Quality values of the extended model.</summary>
        public static readonly IReadOnlyList<string> Qualities = new[] { "auto", "low", "medium", "high" };

        /// <summary>Output resolutions of the extended model.</summary>
        public static readonly IReadOnlyList<string> Resolutions = new[] { "1K", "2K", "4K" };

        public static bool IsV25Model(string modelKey)
        {
            return !string.IsNullOrWhiteSpace(modelKey) && modelKey.StartsWith("gpt-image-2.5", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Only the Pro model takes quality, background and resolution.</summary>
        public static bool IsV25ExtendedModel(string modelKey)
        {
            return string.Equals(modelKey, "gpt-image-2.5-pro", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// "1536x1024" gives "3:2"; "auto", blank or unreadable sizes give "auto". The extended model
        /// adds its resolution, e.g. "3:2@2K".
        /// </summary>
        public static string ResolveAspectRatio(string size, string resolution, bool extended)
        {
            string ratio = "auto";
            string[] parts = (size ?? string.Empty).Split('x', 'X', '*', '×');
            int width, height;
            if (parts.Length == 2 && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out width)
                && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out height) && width > 0 && height > 0)
            {
                int divisor = Gcd(width, height);
                ratio = (width / divisor).ToString(CultureInfo.InvariantCulture) + ":" + (height / divisor).ToString(CultureInfo.InvariantCulture);
            }
            return extended && !string.IsNullOrWhiteSpace(resolution) ? ratio + "@" + resolution : ratio;
        }

        /// <summary>The submit endpoint (relative to the AI service) of a model.</summary>
        public static string ResolveEndpoint(string modelKey)
        {
            return IsV25Model(modelKey) ? "/ai_image/gpt_image_v25/generate/submit" : "/ai_image/gpt_image/generate/submit";
        }

        private static int Gcd(int a, int b)
        {
            while (b != 0)
            {
                int t = a % b;
                a = b;
                b = t;
            }
            return a;
        }
    }
}
