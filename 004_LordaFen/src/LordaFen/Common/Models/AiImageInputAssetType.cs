/*
 * Tags an AI image input as a reference, mask or initial image.
 */
namespace LordaFen.Common.Models;

public enum AiImageInputAssetType
{
    ReferenceImage,
    MaskImage,
    InitImage
}
