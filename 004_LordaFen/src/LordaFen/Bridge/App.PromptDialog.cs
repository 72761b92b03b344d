/*
 * Builds the immutable payload for a prompt dialog event. Blank input text is swapped for
 * StringTable.bgg text, so the dialog never shows a null title or message. The two factories
 * preset the kind, title and message for the points and login cases and pass the modal flag
 * through.
 */
using System;

namespace LordaFen.Bridge
{
    public sealed class PromptDialogPayload : EventArgs
    {
        public PromptDialogPayload(
            string title,
            string message,
            string featureName = null,
            int? requiredPoints = null,
            PromptDialogKind kind = PromptDialogKind.General,
            bool isModal = false)
        {
            // Null, empty or whitespace-only titles and messages are replaced. Any other value is
            // kept exactly as given.
            Title = string.IsNullOrWhiteSpace(title) ? StringTable.bgg(-533182752) : title;
            Message = string.IsNullOrWhiteSpace(message) ? StringTable.bgg(-533182767) : message;
            FeatureName = featureName;
            RequiredPoints = requiredPoints;
            Kind = kind;
            IsModal = isModal;
        }

        public string Title { get; }

        public string Message { get; }

        public string FeatureName { get; }

        public int? RequiredPoints { get; }

        public PromptDialogKind Kind { get; }

        public bool IsModal { get; }

        /// <summary>
        /// Neither FeatureName nor RequiredPoints is set here, so both stay null for consumers of
        /// this fallback.
        /// </summary>
        public static PromptDialogPayload CreatePointsFallback(bool isModal = false)
        {
            string title = StringTable.bgg(-533182796);
            string message = StringTable.bgg(-533182811);
            return new PromptDialogPayload(title, message, null, null, PromptDialogKind.PointsInsufficient, isModal);
        }

        /// <summary>
        /// The caller's message is used only when it is not blank. The title always comes from the
        /// table.
        /// </summary>
        public static PromptDialogPayload CreateLoginRequired(string message = null, bool isModal = false)
        {
            string text = string.IsNullOrWhiteSpace(message) ? StringTable.bgg(-533182606) : message;
            string title = StringTable.bgg(-533182655);
            return new PromptDialogPayload(title, text, null, null, PromptDialogKind.LoginRequired, isModal);
        }
    }
}
