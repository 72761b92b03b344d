/*
 * Image AI toolbox tabs: AI image, enhancement and inspiration library.
 */
namespace LordaFen.ViewModels;

public enum ImageAiToolboxTabType
{
    AiImage,
    ImageEnhance,
    InspirationLibrary
}
