/*
 * Checks an edit request against its operation specification and returns either the first failure
 * as a user-facing message or a pass. The checks run in a fixed order: request and spec present,
 * matching operation id, required images with bytes, total size limit, mask size matching the
 * source, prompt, then required parameters. Later checks rely on the earlier ones having passed.
 */
namespace LordaFen.Services.CanvasBoard
{
    using System;
    using System.Globalization;

    public static class EditRequestGuard
    {
        public static GuardResult Validate(EditRequest request, OperationSpec spec)
        {
            if (request == null)
            {
                return GuardResult.Fail("Internal error: the request is empty.");
            }
            if (spec == null)
            {
                return GuardResult.Fail("The operation specification could not be resolved.");
            }

            // Operation ids are compared ignoring case.
            if (!string.Equals(request.OperationId, spec.Id, StringComparison.OrdinalIgnoreCase))
            {
                return GuardResult.Fail(string.Format(
                    "The operation id does not match the specification: request '{0}' vs spec '{1}'.",
                    request.OperationId,
                    spec.Id));
            }

            int i;
            ImageRole[] required = spec.RequiredImagesOrEmpty;
            // Each role the spec requires must be present and carry non-empty bytes; a missing
            // image and an empty one get the same role-specific message.
            for (i = 0; i < required.Length; i++)
            {
                ImageInput img = request.FindImage(required[i]);
                if (img == null)
                {
                    return GuardResult.Fail(EditRequestGuard.DescribeMissingImage(spec, required[i]));
                }
                if (img.Bytes == null || img.Bytes.Length == 0)
                {
                    return GuardResult.Fail(EditRequestGuard.DescribeMissingImage(spec, required[i]));
                }
            }

            // A limit of zero or less disables the size check. Example: 6291456 bytes against a
            // 5242880 limit reads as 6.0MB, limit 5MB.
            if (spec.MaxTotalBytes > 0L && request.TotalBytes > spec.MaxTotalBytes)
            {
                return GuardResult.Fail(string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} input is too large ({1:F1}MB, limit {2:F0}MB). Please compress.",
                    spec.DisplayName,
                    (double)request.TotalBytes / 1048576.0,
                    (double)spec.MaxTotalBytes / 1048576.0));
            }

            // Checked only when the spec asks for it and both images are present; a missing mask
            // is left to the required-images check.
            if (spec.MaskMustMatchSourceSize)
            {
                ImageInput source = request.FindImage(ImageRole.Source);
                ImageInput mask = request.FindImage(ImageRole.Mask);
                if (source != null && mask != null)
                {
                    // Unknown or non-positive pixel sizes fail rather than being treated as a
                    // match.
                    if (source.PixelWidth <= 0 || source.PixelHeight <= 0 ||
                        mask.PixelWidth <= 0 || mask.PixelHeight <= 0)
                    {
                        return GuardResult.Fail("The pixel size of the source and mask must be provided.");
                    }
                    if (source.PixelWidth != mask.PixelWidth || source.PixelHeight != mask.PixelHeight)
                    {
                        return GuardResult.Fail(string.Format(
                            CultureInfo.InvariantCulture,
                            "The mask size ({0}x{1}) does not match the source ({2}x{3}), so {4} cannot be requested. Export at the same size.",
                            mask.PixelWidth,
                            mask.PixelHeight,
                            source.PixelWidth,
                            source.PixelHeight,
                            spec.DisplayName));
                    }
                }
            }

            // A prompt of only whitespace counts as missing.
            if (spec.RequiresPrompt && string.IsNullOrWhiteSpace(request.Prompt))
            {
                return GuardResult.Fail(spec.DisplayName + " requires a prompt.");
            }

            ParamDef[] parms = spec.Params;
            if (parms != null)
            {
                for (i = 0; i < parms.Length; i++)
                {
                    ParamDef p = parms[i];
                    // Null entries and optional parameters are skipped.
                    if (p == null || !p.Required)
                    {
                        continue;
                    }
                    string value;
                    // A parameter that is absent from the request or holds only whitespace fails;
                    // the message uses the label when one is set, otherwise the key.
                    if (!ParamAccessor.TryGetString(request, p.Key, out value) || string.IsNullOrWhiteSpace(value))
                    {
                        return GuardResult.Fail(string.Format(
                            "{0} requires the '{1}' parameter.",
                            spec.DisplayName,
                            string.IsNullOrEmpty(p.Label) ? p.Key : p.Label));
                    }
                }
            }

            // Reaching this point means every check passed.
            return GuardResult.Pass();
        }

        /// <summary>
        /// Chooses the message by role: Source and Mask have their own hints, and every other role
        /// gets the empty-painting-area hint.
        /// </summary>
        private static string DescribeMissingImage(OperationSpec spec, ImageRole role)
        {
            if (role == ImageRole.Source)
            {
                return "Select one image and try again.";
            }
            if (role == ImageRole.Mask)
            {
                return "Paint the part to edit on the mask layer, then run " + spec.DisplayName + " again.";
            }
            return "Select an image with an empty painting area before running " + spec.DisplayName + ".";
        }
    }
}
