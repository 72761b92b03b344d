/*
 * Collects what an image edit operation is asked to do: the operation id, prompt, model, optional
 * strength, input images tagged by role, and free-form extra parameters. EditRequestGuard checks
 * this against an OperationSpec.
 */
namespace LordaFen.Services.CanvasBoard
{
    using System;
    using System.Collections.Generic;

    public sealed class EditRequest
    {
        private readonly List<ImageInput> images = new List<ImageInput>();

        /// <summary>
        /// Extra keys match regardless of case, so "Seed" and "seed" are the same entry.
        /// </summary>
        private readonly Dictionary<string, string> extra =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private string operationId;
        private string prompt;
        private string model;
        /// <summary>
        /// Null means no strength was given.
        /// </summary>
        private double? strength;

        public string OperationId
        {
            get { return this.operationId; }
            set { this.operationId = value; }
        }

        public string Prompt
        {
            get { return this.prompt; }
            set { this.prompt = value; }
        }

        public string Model
        {
            get { return this.model; }
            set { this.model = value; }
        }

        public double? Strength
        {
            get { return this.strength; }
            set { this.strength = value; }
        }

        /// <summary>
        /// A read-only view of the live list; images are added only through AddImage.
        /// </summary>
        public IReadOnlyList<ImageInput> Images
        {
            get { return this.images; }
        }

        /// <summary>
        /// Returned as the mutable dictionary, so callers add parameters to it directly.
        /// </summary>
        public IDictionary<string, string> Extra
        {
            get { return this.extra; }
        }

        public void AddImage(ImageInput image)
        {
            // Null images are dropped silently.
            if (image == null)
            {
                return;
            }
            this.images.Add(image);
        }

        /// <summary>
        /// Returns the first image with the given role, so if a role is added twice, the later
        /// image is never found here.
        /// </summary>
        public ImageInput FindImage(ImageRole role)
        {
            for (int i = 0; i < this.images.Count; i++)
            {
                if (this.images[i].Role == role)
                {
                    return this.images[i];
                }
            }
            return null;
        }

        public long TotalBytes
        {
            get
            {
                // Sums into a long so that several large images do not overflow an int total.
                long total = 0L;
                for (int i = 0; i < this.images.Count; i++)
                {
                    total += this.images[i].ByteLength;
                }
                return total;
            }
        }

        /// <summary>
        /// Builds a one-line summary with each image's role, pixel size and byte length; the prompt
        /// text appears only as set or -, and extra only as a count.
        /// </summary>
        public override string ToString()
        {
            List<string> parts = new List<string>();
            for (int i = 0; i < this.images.Count; i++)
            {
                ImageInput img = this.images[i];
                parts.Add(string.Format(
                    "{0} {1}x{2} {3}B",
                    img.Role,
                    img.PixelWidth,
                    img.PixelHeight,
                    img.ByteLength));
            }
            return string.Format(
                "{0}(images=[{1}], prompt={2}, model={3}, extra={4})",
                this.OperationId,
                string.Join(", ", parts.ToArray()),
                string.IsNullOrEmpty(this.Prompt) ? "-" : "set",
                string.IsNullOrEmpty(this.Model) ? "-" : this.Model,
                this.extra.Count);
        }
    }
}
