/*
 * Prompt template status: published, unlisted, disabled or deleted.
 */
namespace LordaFen.Services;

public enum PromptTemplateStatus
{
    Published,
    Unlisted,
    Disabled,
    Deleted
}
