/*
 * Task item types: three image kinds plus Generic.
 */
namespace LordaFen.ViewModels.Tasks;

public enum TaskItemType
{
    ImageUpscalePro,
    ImageVectorizePro,
    ImageCutout,
    Generic
}
