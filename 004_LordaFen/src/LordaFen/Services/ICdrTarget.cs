/*
 * Cdr target calls that each return a CdrTaskResult: import image placements, grab the selected
 * shapes into an out array, and export the selection as an image file.
 */
using System.Collections.Generic;
using DrareriaInterface.Cdr.Models;

namespace LordaFen.Services;

public interface ICdrTarget
{
    CdrTaskResult ImportImages(IReadOnlyList<CdrImagePlacement> placements);

    CdrTaskResult GrabSelection(out CdrShapeInfo[] shapes);

    CdrTaskResult ExportSelectionAsImage(string filePath);
}
